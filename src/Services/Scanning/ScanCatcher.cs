using System.Text;
using System.Windows;
using System.Windows.Input;

namespace IxroVio.Services.Scanning;

/// <summary>
/// How a handheld barcode gun talks: it types the code as keystrokes faster than a hand ever could,
/// and ends with Enter. This watches a screen for that shape and raises <see cref="Scanned"/>, so a
/// screen can accept a scan from anywhere it happens to have focus — the barcode field does not
/// special-case the gun.
/// </summary>
public sealed class ScanCatcher
{
    /// <summary>
    /// The longest pause between two keystrokes of one scan. A gun types well inside it; a person
    /// typing by hand usually does not.
    /// </summary>
    private static readonly TimeSpan Gap = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Every code on the shelf is at least this long, so something shorter was never a gun — and
    /// taking it as one throws away anything a person had typed and takes them elsewhere.
    /// </summary>
    private const int ShortestCode = 6;

    private readonly StringBuilder _typed = new();
    /// <summary>
    /// MinValue makes the very first keystroke look like a long pause, so the buffer starts out
    /// clear.
    /// </summary>
    private DateTime _lastKey = DateTime.MinValue;

    /// <summary>A gun, not a keyboard, known by the rate of its keystrokes and the <see cref="ShortestCode"/>.</summary>
    public event EventHandler<ScanEventArgs>? Scanned;

    /// <summary>
    /// Watch a screen for barcode-gun input in the preview (tunnelling) phase, so the keystrokes are
    /// seen before whichever control has focus.
    /// </summary>
    public void Watch(UIElement screen)
    {
        // Both handlers share one buffer. A single catcher watching two screens would mix their
        // keystrokes.
        screen.PreviewTextInput += Typed;
        screen.PreviewKeyDown += Finished;
    }

    /// <summary>
    /// Accumulate the characters and clock the gap. A gap longer than <see cref="Gap"/> starts the
    /// buffer over.
    /// </summary>
    private void Typed(object sender, TextCompositionEventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        // The gap is measured before this keystroke is added, so a slow key starts a new code with
        // itself as the first character.
        if (now - _lastKey > Gap) _typed.Clear();
        _lastKey = now;

        foreach (char ch in e.Text)
        {
            // Control characters never enter the code. Only printable text is compared against
            // ShortestCode.
            if (!char.IsControl(ch)) _typed.Append(ch);
        }
    }

    /// <summary>
    /// Enter within <see cref="Gap"/> of the last keystroke completes a scan, wherever
    /// keyboard focus happens to be. A code shorter than <c>ShortestCode</c> — a stray key, an
    /// accident — is thrown away, so a person typing lands in the field they meant to.
    /// </summary>
    private void Finished(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        string code = _typed.ToString().Trim();
        // The buffer is cleared on every Enter, even one that turns out to be no scan, so the next
        // code starts empty.
        _typed.Clear();

        // Enter must itself arrive within Gap. A person who types a long code quickly but pauses
        // before Enter is not taken for a gun.
        if (code.Length < ShortestCode || DateTime.UtcNow - _lastKey > Gap) return;

        var args = new ScanEventArgs(code);
        Scanned?.Invoke(this, args);
        // The key is swallowed only when a subscriber claims the scan. Otherwise Enter still
        // reaches the focused control.
        if (args.Handled) e.Handled = true;
    }
}

/// <summary>A completed gun scan. Mark it handled to keep the key from reaching the field the focus was already on.</summary>
public sealed class ScanEventArgs(string code) : EventArgs
{
    public string Code { get; } = code;
    public bool Handled { get; set; }
}
