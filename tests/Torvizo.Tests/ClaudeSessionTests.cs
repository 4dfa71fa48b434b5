/*
 * Runs one ClaudeSession turn against a script copied where ClaudeCli.Find looks for the CLI. The
 * test checks the single answer message, the echoed lengths of the message and the system prompt,
 * and the limits line. It restores XDG_CONFIG_HOME and deletes the folder afterwards.
 */
using Torvizo.Desktop;

namespace Torvizo.Tests;

[Collection("HOME")]
public class ClaudeSessionTests
{
    [Fact]
    public void ATurnBringsTheAnswerTheLimitsAndItsEnd()
    {
        // ClaudeCli.Find looks in the npm folder of the application data (XDG_CONFIG_HOME under Mono,
        // read at each call, unlike HOME): there the stand-in of stubs/claude.
        var home = Path.Combine(Path.GetTempPath(), "torvizo-claude-" + Guid.NewGuid().ToString("N"));
        // The folder mirrors the global npm install path under the temporary config folder.
        var bin = Directory.CreateDirectory(Path.Combine(home, "npm", "node_modules", "@anthropic-ai", "claude-code", "bin")).FullName;
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Torvizo.sln"))) root = Path.GetDirectoryName(root)!;
        File.Copy(Path.Combine(root, "stubs", "claude", "claude.py"), Path.Combine(bin, "claude.exe"));
        var oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The old value is put back in finally. The "HOME" collection keeps tests that change the
        // environment from running at the same time.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            using var session = new ClaudeSession { Prompt = "Rispondi in \"italiano\"." };
            var messages = new List<string>();
            string? limits = null;
            var turn = new ManualResetEventSlim();
            // Events may arrive from the session's reading thread, hence the lock on the list.
            session.Message += (kind, text) => { lock (messages) messages.Add(kind + ": " + text); };
            session.Limits += (text, level) => limits = level + " " + text;
            session.TurnFinished += () => turn.Set();
            session.Start();
            // "ciao è" is 6 characters and the prompt above is 23. The assertions below check that
            // the script received exactly those lengths.
            session.Send("ciao è");
            // TurnFinished is the only end signal; 60 seconds bounds a process that never answers.
            Assert.True(turn.Wait(TimeSpan.FromSeconds(60)));
            var answer = Assert.Single(messages);
            Assert.StartsWith("claude: Sono il sostituto", answer);
            Assert.Contains("ricevuto 6 caratteri in questo messaggio", answer);
            Assert.Contains("prompt di sistema di 23 caratteri", answer);
            // The limits handler stores the level, then the text, so "0 " is the level.
            Assert.StartsWith("0 Limiti Claude: ok (limite delle 5 ore, si azzera ", limits);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Directory.Delete(home, true);
        }
    }
}
