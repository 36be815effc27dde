using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace DrataFen.Source.Windows.Layout;

/// <summary>A small button with the copy icon that runs its copy and then shows a check mark.</summary>
public class CopyIconButton : Button
{
    public CopyIconButton(Action copy)
    {
        var glyph = new CopyGlyph("IconBrush", 14);
        Content = glyph;
        VerticalAlignment = VerticalAlignment.Center;
        SetResourceReference(StyleProperty, "RowButtonStyle");
        SetResourceReference(ToolTipProperty, "CopyValue");
        Click += (_, _) =>
        {
            // The clipboard may be held by another program; then nothing was copied and the
            // icon stays as it is.
            try
            {
                copy();
            }
            catch (ExternalException)
            {
                return;
            }
            glyph.Copied();
        };
    }

    /// <summary>Copies text that shouldn't linger: Windows keeps it out of the clipboard history
    /// and off the cloud clipboard. Throws <see cref="ExternalException"/> when the clipboard
    /// can't be opened.</summary>
    public static void CopyHidden(string text)
    {
        var data = new DataObject();
        data.SetText(text);
        // Formats Windows reads before it records a copy: a zero DWORD turns each off.
        data.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
        data.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));
        data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(BitConverter.GetBytes(0)));
        Clipboard.SetDataObject(data, true);
    }
}
