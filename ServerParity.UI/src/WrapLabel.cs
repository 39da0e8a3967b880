namespace ServerParity.UI;

/// <summary>
/// AutoSize label that wraps to the width it is actually laid out at.
/// <para>
/// A plain AutoSize=true <see cref="Label"/> reports its natural single-line width, so a long
/// sentence draws as one long line. This label reports a height for the width it gets, and its
/// host grows with it.
/// </para>
/// </summary>
internal sealed class WrapLabel : Label
{
    public WrapLabel()
    {
        AutoSize = true;
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // Without a usable proposed width, shape the text to the parent's display width instead.
        int width = proposedSize.Width is > 0 and < int.MaxValue
            ? proposedSize.Width
            : Parent?.DisplayRectangle.Width ?? 0;
        // A height of 0 leaves the height free, so the text wraps at that width. With no parent
        // either, base sizing is used.
        return width > 0
            ? base.GetPreferredSize(new Size(width, 0))
            : base.GetPreferredSize(proposedSize);
    }
}
