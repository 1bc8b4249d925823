/*
 * Opens help on one topic. Show sends any unknown topic to "Overview" and creates a new window
 * through the private constructor, so every lookup in Topics finds its key. The constructor splits
 * the topic text on blank lines into paragraphs, and each paragraph at its first newline into an
 * optional semibold heading and a body. Most tool topics end with the shared Return text. Buttons
 * pinned at the bottom offer Overview on every topic but the overview itself, and Close; Escape
 * also closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jalralia;

/// <summary>
/// Offline quick help: "Overview" from the hub and About, or the editor's current tool on F1. Plain
/// text held here, so help works without files or a connection.
/// </summary>
public sealed class HelpWindow : Window
{
    /// <summary>
    /// Tool topics add this after "\n\n", so it becomes a paragraph of its own. It has no newline,
    /// so Split('\n', 2) returns one element and the text is shown as body only, with no heading.
    /// </summary>
    const string Return = "After each new element the editor returns to Select / move, unless Keep tool active (below the tools) is on. Ctrl+Z undoes.";

    /// <summary>
    /// Keyed by the ToolbarLayout tool ids plus "Redact". A paragraph whose first line stands alone
    /// shows that line as its heading.
    /// </summary>
    static readonly Dictionary<string, string> Topics = new()
    {
        ["Overview"] = "Capture\nRegion, Window and Full screen captures start from the hub's cards, the tray menu, the capture widget or the global shortcuts: Ctrl+Shift+1, 2 and 3 by default, changed in Preferences → Shortcuts. Full screen takes every connected screen. Preferences → Capture sets a 3 or 5 second delay and where a capture goes: a preview with Copy / Save / Edit, the editor, or the clipboard only.\n\n"
            + "Editor\nPick a tool on the left (More tools and Customise toolbar… hold the rest), set its style in the panel on the right, then draw on the image. Ctrl+Z / Ctrl+Y undo and redo, Ctrl+C copies, Ctrl+S saves an image, Ctrl+Tab switches documents and Ctrl+W closes one, Ctrl+wheel zooms and Ctrl+0 fits. Escape returns to Select / move. Right-click the image for more commands; F1 explains the current tool.\n\n"
            + "History\nWith Preferences → History on, captures are kept on this computer with their editable annotations, up to the number and age you set. Open History from the hub to reopen or delete them. Clipboard-only captures are never kept.\n\n"
            + "Files\nImages are saved as PNG or JPEG; Preferences → Export sets the output folder that Save directly uses, the file-name prefix and the format. Save project writes an editable .jalralia file. Settings, history, the startup log and, unless you choose another folder, your captures are in the Data folder (About → Open Data folder).",
        ["Select / move"] = "Click an element to select it, Shift+click to add or remove one, or drag across empty canvas to select several. Drag to move; drag a handle to resize; drag a callout's tail tip to re-aim it. Double-click text or a callout to edit its text, or a step to change its number.\n\n"
            + "Ctrl+A selects all, Ctrl+D duplicates, Ctrl+G and Ctrl+Shift+G group and ungroup, Ctrl+X / Ctrl+C / Ctrl+V cut, copy and paste elements, Delete removes them. The Style and Arrange tabs on the right edit the selection; right-click for order, align and distribute.",
        ["Area select"] = "Drag over the image to select a rectangle of whole pixels. Drag inside it to move it, drag a handle to resize, or nudge it with the arrow keys (Shift moves 10 px). The panel takes an exact X, Y, width and height.\n\n"
            + "With a selection you can copy, save or grab its text, crop to it, blur or redact it, or erase its pixels (Delete does the same). A click outside it, or Clear / cancel, drops it.",
        ["Crop"] = "Drag a rectangle, then adjust it with its handles or the arrow keys. Aspect ratio keeps it Free, Original, 1:1, 4:3, 16:9 or a Custom width:height; Swap orientation turns the ratio round and Rule of thirds shows guides. Apply crop cuts the image to the rectangle.\n\n"
            + "Cropping merges the annotations into the pixels, so they can no longer be edited; Ctrl+Z undoes the crop.",
        ["Smart select"] = "Click a colour region to select the pixels like it, as they look with the annotations. Colour tolerance (0–255) sets how close a colour must be; Connected pixels only keeps to the area touching the click. Replace, Add or Subtract decides how each click combines with the selection.\n\n"
            + "Then copy, save, grab text, erase, invert or clear the selection. Erased pixels become transparent, or a solid colour with Replace with solid colour; annotations stay.",
        ["Eraser"] = "Elements: click or drag over annotations to remove them.\n\n"
            + "Image pixels: drag a round or square brush (diameter and softness in the panel) to make pixels transparent, or a solid replacement colour. While an area or smart selection exists, only selected pixels change. Escape cancels a stroke; each stroke is one undo step.",
        ["Arrow"] = "Drag from the tail to the point; hold Shift to snap to 45° steps. The panel sets colour, line width, dashes, the start and end decorations and their size, plus shadow and glow.\n\n" + Return,
        ["Line"] = "Drag from one end to the other; hold Shift to snap to 45° steps. The panel sets colour, line width, dashes and the end decorations.\n\n" + Return,
        ["Rectangle"] = "Drag from corner to corner; hold Shift for a square. The panel sets the outline colour, width, dashes, corner radius and opacity, and an optional fill with its own opacity.\n\n" + Return,
        ["Ellipse"] = "Drag from corner to corner; hold Shift for a circle. The panel sets the outline colour, width, dashes and opacity, and an optional fill with its own opacity.\n\n" + Return,
        ["Highlight"] = "Drag a rectangle over what to mark. It is drawn as a see-through wash of the chosen colour, so the content underneath stays readable.\n\n" + Return,
        ["Pen"] = "Drag to draw freehand. The panel sets colour, line width, dashes and opacity.\n\n" + Return,
        ["Text"] = "Click where the text should go: the text editor opens for the words and their formatting, and Cancel adds nothing. To change it later, double-click it with Select / move or choose Edit rich text… in the panel.\n\n" + Return,
        ["Callout"] = "Drag out the box, or click for the default size; the callout editor then opens for its text. The tail starts below left: select the callout and drag the tail tip, or pick a Tail placement. The panel sets outline, corner radius, fill and fill opacity.\n\n" + Return,
        ["Step"] = "Click to place a numbered marker; each click takes the next number. Next number sets where numbering continues, and double-clicking a step with Select / move changes its value. The panel sets shape, size, outline width and the label and outline colours.\n\n" + Return,
        ["Blur"] = "Drag a rectangle over what to hide. Style Soft blurs and Pixelate uses blocks; the panel sets the strength or block size. Blurred text can stay guessable: for confidential information choose Effect → Redact.\n\n" + Return,
        ["Redact"] = "On the Blur / redact tool choose Effect → Redact, then drag a rectangle: it is covered in opaque black, in the editor and in every export. Effect also switches a selected blur to a redaction, and Area select offers Redact selection.\n\n" + Return,
    };

    /// <summary>
    /// Each call opens a new modeless window, as About does. An unknown topic shows the overview.
    /// </summary>
    public static void Show(Window? owner, string topic) { new HelpWindow(owner, Topics.ContainsKey(topic) ? topic : "Overview").Show(); }
    /// <summary>
    /// Private, so windows come only from Show, which has already replaced an unknown topic with
    /// "Overview"; the Topics[topic] lookup below therefore cannot throw for those calls.
    /// </summary>
    private HelpWindow(Window? owner, string topic)
    {
        // The title uses the raw topic key, so the Blur topic is titled "Blur" here even though
        // its heading below reads "Blur / redact".
        Owner = owner; Title = "Jalralia help · " + topic; Width = 560; Height = 600; MinWidth = 420; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Ui.Theme(this);
        var root = new DockPanel { Margin = new(25) };
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Docked first so the buttons stay pinned at the bottom while the text scrolls.
        DockPanel.SetDock(actions, Dock.Bottom);
        // Opens a fresh overview window for the same owner and then closes this one, so only one
        // help window stays open. The overview itself gets no such button, because it would only
        // reopen the same text.
        if (topic != "Overview") actions.Children.Add(Ui.Button("Overview", () => { Show(owner, "Overview"); Close(); }, null));
        actions.Children.Add(Ui.Button("Close", Close, null));
        root.Children.Add(actions);
        var content = new StackPanel();
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 3, 0, 12) };
        // The overview shows the brand logo at 30; every other topic asks Ui.Icon for an icon
        // named exactly as the topic key, drawn in the accent brush.
        heading.Children.Add(topic == "Overview" ? Brand.Icon(Ui.AccentBrush, 30) : Ui.Icon(topic, Ui.AccentBrush));
        // Only two headings differ from the key: the overview reads "Quick help" and Blur reads
        // "Blur / redact"; every other topic shows its key unchanged.
        heading.Children.Add(Ui.Label(topic == "Overview" ? "Quick help" : topic == "Blur" ? "Blur / redact" : topic, 22));
        content.Children.Add(heading);
        // A blank line ("\n\n") ends a paragraph. The overview, for example, splits into four
        // paragraphs headed Capture, Editor, History and Files.
        foreach (var paragraph in Topics[topic].Split("\n\n"))
        {
            // The count of 2 splits only at the first newline, so any later single newlines stay
            // inside the body. "Capture\nRegion, Window…" gives ["Capture", "Region, Window…"],
            // while a paragraph with no newline gives one element.
            var lines = paragraph.Split('\n', 2);
            // Only a two-part split has a heading; the first part becomes a 16-point semibold
            // label above the body.
            if (lines.Length == 2) { var title = Ui.Label(lines[0], 16); title.FontWeight = FontWeights.SemiBold; content.Children.Add(title); }
            // lines[^1] is the body in both cases: the second part after a heading, or the whole
            // paragraph when the split found no newline.
            content.Children.Add(Ui.Label(lines[^1], 14));
        }
        // Added after the button row, so the DockPanel's last child fills the space that is left,
        // and long topics scroll inside the viewer while the buttons stay visible.
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Seen before focused controls, so Escape closes the window even while a button has focus.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
    }
}
