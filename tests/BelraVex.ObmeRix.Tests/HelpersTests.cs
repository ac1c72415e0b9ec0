using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BelraVex.ObmeRix;
using BelraVex.ObmeRix.CommonTypes;
using Xunit;

public class HelpersTests
{
    [Theory]
    [InlineData("XY12", false, true, "https://www.analyzer-docs.example/en/w/xy12/print")]
    [InlineData("XY12", true, false, "https://www.analyzer-docs.example/ru/w/xy12/")]
    [InlineData("Renew", true, false, "https://www.analyzer-docs.example/ru/renewal/")]
    [InlineData("Trial", false, false, "https://www.analyzer-docs.example/en/download/#trial_form")]
    [InlineData(" ", false, false, "")]
    public void DocumentationLinks(string code, bool russian, bool print, string expected)
    {
        Assert.Equal(expected, ErrorCodeUrlHelper.GetVivaUrlCode(code, russian, print));
    }

    [Fact]
    public void ExampleAndCweLinks()
    {
        Assert.Equal("https://www.analyzer-docs.example/ru/examples/xy12/", ErrorCodeUrlHelper.GetVivaExamplesUrlCode("XY12", true));
        Assert.Equal("https://www.analyzer-docs.example/en/renewal/", ErrorCodeUrlHelper.GetVivaExamplesUrlCode("Renew", false));
        Assert.Equal("https://www.analyzer-docs.example/en/examples/trial/", ErrorCodeUrlHelper.GetVivaExamplesUrlCode("Trial", false));
        Assert.Equal(string.Empty, ErrorCodeUrlHelper.GetVivaExamplesUrlCode("", false));
        Assert.Equal("https://cwe.mitre.org/data/definitions/123.html", ErrorCodeUrlHelper.GetCWEUrl(new ErrorInfo { CWEId = 123 }));
        Assert.Equal(string.Empty, ErrorCodeUrlHelper.GetCWEUrl(new ErrorInfo()));
        Assert.Equal(string.Empty, ErrorCodeUrlHelper.GetCWEUrl("123"));
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc")]
    private static extern int dup(int fd);

    [DllImport("libc")]
    private static extern int dup2(int fd, int target);

    [DllImport("libc")]
    private static extern int close(int fd);

    [Theory]
    [InlineData("user\npässword\n", true, "user", "pässword")]
    [InlineData("user\n", false, "", "")]
    public void AuthPromptReadsTheUserAndThePassword(string input, bool answered, string user, string password)
    {
        var inputFile = Path.GetTempFileName();
        File.WriteAllText(inputFile, input);
        var savedInput = dup(0);
        var fd = open(inputFile, 0);
        dup2(fd, 0);
        try
        {
            var prompt = new AuthPrompt("server");
            Assert.Equal(answered, prompt.PromptForPassword());
            Assert.Equal(user, prompt.User);
            Assert.Equal(password, prompt.UnsecurePassword);
        }
        finally
        {
            dup2(savedInput, 0);
            close(fd);
            close(savedInput);
            File.Delete(inputFile);
        }
    }

    [Fact]
    public async Task ABlockableTaskIsBlockedUntilItsBlockersEnd()
    {
        var release = new ManualResetEventSlim();
        var blocker = Task.Run(() => release.Wait());
        var task = new BlockableTask(() => { }, new[] { blocker, Task.CompletedTask }, 5);

        Assert.True(task.IsBlocked);
        release.Set();
        await blocker;
        Assert.False(task.IsBlocked);
        Assert.False(new BlockableTask(_ => { }, null, new Task[0]).IsBlocked);
        Assert.False(new BlockableTask(() => { }, 5).IsBlocked);
    }

    [Fact]
    public void OnlyOneProgressAtATime()
    {
        using (new Progress())
            Assert.Throws<ObmeRixException>(() => new Progress());
        new Progress().Dispose();
    }

    private class Collector : TraceListener
    {
        public readonly List<string> Messages = new List<string>();
        public override void TraceEvent(TraceEventCache cache, string source, TraceEventType type, int id, string message) => Messages.Add(message);
        public override void Write(string message) { }
        public override void WriteLine(string message) { }
    }

    [Theory]
    [InlineData(TraceSourceWrapper.MAX_MESSAGE_LENGTH, 1)]
    [InlineData(TraceSourceWrapper.MAX_MESSAGE_LENGTH + 1, 2)]
    [InlineData(TraceSourceWrapper.MAX_MESSAGE_LENGTH * 2, 2)]
    [InlineData(70000, 3)]
    public void LongTraceMessagesAreSplitIntoChunks(int length, int chunks)
    {
        var collector = new Collector();
        var source = new TraceSource("tests", SourceLevels.All);
        source.Listeners.Add(collector);
        var message = string.Concat(Enumerable.Range(0, length).Select(i => (char)('a' + i % 26)));

        new TraceSourceWrapper(source).TraceEvent(TraceEventType.Information, 1, message);

        Assert.Equal(chunks, collector.Messages.Count);
        Assert.All(collector.Messages, chunk => Assert.True(chunk.Length <= TraceSourceWrapper.MAX_MESSAGE_LENGTH));
        Assert.Equal(message, string.Concat(collector.Messages));
    }

    [Fact]
    public void PreprocessorEnumsConvertByName()
    {
        foreach (PreprocessorOptions option in Enum.GetValues(typeof(PreprocessorOptions)))
            Assert.Equal(option, EnumConverter.ToPreprocessorOptions(EnumConverter.ToPreprocessorEnum(option)));
        Assert.Equal(PreprocessorEnum.VisualCPPAfterClang, EnumConverter.ToPreprocessorEnum(PreprocessorOptions.VisualCPPAfterClang));
    }
}
