using UnityEngine;
using System.Collections.Generic;
/// <summary>
/// The loading panel: what the updater is doing and how far it is.
/// There is no UI toolkit here, so it prints what it shows whenever that changes.
/// </summary>
public class UpdatePanel
{
    /// <summary>
    /// The loading panels on screen.
    /// </summary>
    public static readonly List<UpdatePanel> Shown = new List<UpdatePanel>();
    private bool m_ShowProgress;
    private string m_Text = string.Empty;
    private string m_Tips = string.Empty;
    private string m_Version = string.Empty;
    private int m_Progress;
    private string m_View;

    public UpdatePanel()
    {
        Shown.Add(this);
    }

    /// <summary>
    /// Gets the text on the panel.
    /// </summary>
    public string Text
    {
        get { return m_Text; }
    }

    public void InitView(bool showProgress, string text, string tips)
    {
        m_ShowProgress = showProgress;
        m_Text = text;
        m_Tips = tips;
        Show();
    }

    public void setProgress(int progress)
    {
        m_Progress = progress;
        Show();
    }

    public void InitVersion(string localVersion, string serverVersion)
    {
        m_Version = string.Format(" (version {0} -> {1})", localVersion, serverVersion);
        Show();
    }

    public void Destory()
    {
        Shown.Remove(this);
    }

    private void Show()
    {
        string view = m_Text + m_Version;
        if (m_ShowProgress)
        {
            view += " [" + m_Progress + "%]";
        }
        if (!string.IsNullOrEmpty(m_Tips))
        {
            view += " " + m_Tips;
        }
        if (view != m_View)
        {
            m_View = view;
            Debug.Log("[UpdatePanel] " + view);
        }
    }
}
