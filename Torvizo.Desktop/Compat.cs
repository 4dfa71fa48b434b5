// System.ServiceProcess di net48 ha anche un TimeoutException: i file intendono quello di System.
global using TimeoutException = System.TimeoutException;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Torvizo.Desktop;

// Membri di .NET 5+ che né net48 né Polyfill danno, nella forma in cui i file li chiamano.
internal static class Compat
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    // Su net48 nint non porta i membri di IntPtr.
    extension(nint)
    {
        public static nint Zero => 0;
    }

    static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    /// <summary>Il testo grigio che un TextBox vuoto mostra.</summary>
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var label) ? label.Text : "";
            set
            {
                if (!Placeholders.TryGetValue(box, out var label))
                {
                    label = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    label.Click += (_, _) => box.Focus();
                    void Refresh() => label.Visible = box.TextLength == 0 && !box.Focused;
                    box.TextChanged += (_, _) => Refresh();
                    box.GotFocus += (_, _) => Refresh();
                    box.LostFocus += (_, _) => Refresh();
                    box.FontChanged += (_, _) => label.Font = box.Font;
                    label.Font = box.Font;
                    box.Controls.Add(label);
                    Placeholders.Add(box, label);
                    Refresh();
                }
                label.Text = value;
            }
        }
    }
}

/// <summary>AES-GCM come quello di .NET (net48 non lo ha), sopra il GCM di BouncyCastle: il tag
/// va a parte, dopo il testo cifrato come lo dispone chi chiama.</summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes) { _key = key; _tagSize = tagSizeInBytes; }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag)
    {
        var output = Run(true, nonce, plaintext.ToArray());
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        try { output = Run(false, nonce, input); }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException e)
        {
            throw new System.Security.Cryptography.CryptographicException("Il tag di autenticazione non corrisponde.", e);
        }
        output.CopyTo(plaintext);
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray()));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, n);
        return output;
    }

    public void Dispose() { }
}

/// <summary>Quello che .NET genera per ogni progetto Windows Forms.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>MathF di .NET Core (net48 non lo ha): gli arrotondamenti che i file chiamano.</summary>
internal static class MathF
{
    public static float Round(float x) => (float)Math.Round(x);
    public static float Round(float x, int digits) => (float)Math.Round(x, digits);
}
