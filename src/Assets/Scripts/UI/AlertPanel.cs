using UnityEngine;
using System.Collections.Generic;
/// <summary>
/// The alert dialog: a text and one or two buttons; a click closes it and calls that button's event.
/// There is no UI toolkit here, so it prints what it shows, and the buttons are clicked by their caption.
/// </summary>
public class AlertPanel
{
    public delegate void AlertEvent();
    /// <summary>
    /// The alerts on screen, newest last.
    /// </summary>
    public static readonly List<AlertPanel> Shown = new List<AlertPanel>();
    private string m_Text;
    private string m_OkText;
    private string m_CancelText;
    private AlertEvent m_OnOk;
    private AlertEvent m_OnCancel;

    /// <summary>
    /// Gets the text of the alert.
    /// </summary>
    public string Text
    {
        get { return m_Text; }
    }

    public void show(string text, string okText, AlertEvent onOk)
    {
        show(text, okText, null, onOk, null);
    }

    public void show(string text, string okText, string cancelText, AlertEvent onOk, AlertEvent onCancel)
    {
        m_Text = text;
        m_OkText = okText;
        m_CancelText = cancelText;
        m_OnOk = onOk;
        m_OnCancel = onCancel;
        if (!Shown.Contains(this))
        {
            Shown.Add(this);
        }
        Debug.Log("[AlertPanel] " + text + " [" + okText + "]" + (cancelText == null ? string.Empty : " [" + cancelText + "]"));
    }

    /// <summary>
    /// Clicks the button with this caption.
    /// </summary>
    public void Click(string caption)
    {
        if (caption == m_OkText)
        {
            OnClick(m_OnOk);
        }
        else if (caption == m_CancelText)
        {
            OnClick(m_OnCancel);
        }
    }

    public void Destory()
    {
        Shown.Remove(this);
    }

    private void OnClick(AlertEvent onClick)
    {
        Destory();
        if (onClick != null)
        {
            onClick();
        }
    }
}
