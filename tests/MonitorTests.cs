/*
 * Runs the monitor against a local Python stub that serves a JSON data file. Service starts the
 * stub and can rewrite its data at any time with Publish. Its Run method launches the built
 * program under mono, with http_proxy pointing at the stub. StartTests check the startup output
 * and error messages of the command-line program. MonitoringTests build a Singer in this process
 * and call Monit several times, publishing new data between calls to simulate new recordings.
 * Parallel runs are disabled because the tests change shared state: the current directory, console
 * output and the default proxy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using 全民k歌全自动监控工具精简版;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts stubs/server.py on a free port with its own data file, in a folder of its own.
public class Service : IDisposable
{
    /// <summary>
    /// A random name under the temp path gives each instance its own folder, so data.json and any
    /// downloads never mix between tests.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public readonly string Proxy;
    readonly Process server;

    public Service(string data)
    {
        Directory.CreateDirectory(Folder);
        Publish(data);
        // Binding to port 0 makes the OS pick a free port, which is read and then released so the
        // stub can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Proxy = "http://127.0.0.1:" + port;
        string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/server.py"));
        server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port} \"{Folder}/data.json\"") { UseShellExecute = false, RedirectStandardError = true });
        // Standard error is read and discarded so the stub never stalls on a full pipe.
        server.ErrorDataReceived += (s, e) => { };
        server.BeginErrorReadLine();
        // Polls up to 100 times at 100 ms intervals, about ten seconds in all, and returns once a
        // connection succeeds. If none succeeds, the constructor returns anyway.
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
            try { new TcpClient("127.0.0.1", port).Close(); return; } catch (SocketException) { }
    }

    /// <summary>
    /// Single quotes are turned into double quotes so test data can be written without escaping, so
    /// no value in the data can hold an apostrophe.
    /// </summary>
    public void Publish(string data) => File.WriteAllText(Path.Combine(Folder, "data.json"), data.Replace('\'', '"'));

    // Runs Monitor.exe as a user runs it, with no one at the keyboard.
    public string Run(string arguments)
    {
        // Launches the assembly that defines Singer, meaning the program under test.
        var start = new ProcessStartInfo("mono", $"\"{typeof(Singer).Assembly.Location}\" {arguments}")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Folder };
        start.EnvironmentVariables["http_proxy"] = Proxy;
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        var monitor = Process.Start(start);
        // Closing standard input at once gives the program end-of-input instead of leaving it
        // waiting on a read.
        monitor.StandardInput.Close();
        // Output is read to the end before waiting for exit, so a full output pipe cannot block
        // the child.
        string output = monitor.StandardOutput.ReadToEnd();
        Assert.True(monitor.WaitForExit(30000));
        return output;
    }

    public void Dispose()
    {
        server.Kill();
        Directory.Delete(Folder, true);
    }
}

public class StartTests
{
    const string Data = "{'u1': {'nickname': '小雨', 'ugclist': [{'shareid': 's2', 'title': 'b', 'time': 1780000002, 'video': false, 'media': ''}, {'shareid': 's1', 'title': 'a', 'time': 1780000001, 'video': false, 'media': ''}]}, 'u2': {'nickname': 'Lin', 'ugclist': []}}";

    [Fact]
    public void ShowsEachSingerThenMonitorsThem()
    {
        using (var service = new Service(Data))
        {
            // Per the assertions below, the comment line and the blank line are skipped, and the
            // text after the colon in u2:林 replaces the nickname Lin. u1 reports 1780000002, the
            // larger of its two times, while u2 has no songs and reports -1.
            File.WriteAllText(Path.Combine(service.Folder, "list.txt"), "// singers\nu1\n\nu2:林\n");
            string output = service.Run("x list.txt");
            Assert.Contains("uid:u1\t昵称:小雨\t最大时间戳:1780000002\n", output);
            Assert.Contains("uid:u2\t昵称:林\t最大时间戳:-1\n", output);
            Assert.Contains("第1次监控\t小雨\tFalse", output);
            Assert.Contains("第1次监控\t林\tFalse", output);
            Assert.DoesNotContain("第2次监控", output);
        }
    }

    /// <summary>
    /// Covers a missing argument, a list with only comments, and an unknown uid. None of these may
    /// reach the start message.
    /// </summary>
    [Theory]
    [InlineData("list.txt", "u1", "参数错误")]
    [InlineData("x list.txt", "// u1\n", "您未添加任何歌手")]
    [InlineData("x list.txt", "u3\nu1", "uid:u3\n请检查网络连接以及输入的uid是否正确")]
    public void StopsOnMistakes(string arguments, string list, string message)
    {
        using (var service = new Service(Data))
        {
            File.WriteAllText(Path.Combine(service.Folder, "list.txt"), list);
            string output = service.Run(arguments);
            Assert.Contains(message, output);
            Assert.DoesNotContain("已开始", output);
        }
    }
}

public class MonitoringTests
{
    const string Song = "{'shareid': 's1', 'title': '晴天', 'time': 1780000000, 'video': false, 'media': 'old'}";
    const string New = "{'shareid': 's3', 'title': '夜/曲', 'time': 1790000002, 'video': true, 'media': 'video'}, {'shareid': 's2', 'title': '第一', 'time': 1790000001, 'video': false, 'media': 'audio'}";

    /// <summary>
    /// Downloads land in the current directory, so the directory is switched to the service folder,
    /// and both proxy settings point at the stub.
    /// </summary>
    static Singer Start(Service service)
    {
        WebRequest.DefaultWebProxy = new WebProxy(service.Proxy);
        Environment.SetEnvironmentVariable("http_proxy", service.Proxy);
        Directory.SetCurrentDirectory(service.Folder);
        return new Singer("u1");
    }

    [Fact]
    public void DownloadsNewRecordingsOldestFirst()
    {
        using (var service = new Service("{'u1': {'nickname': '小雨', 'ugclist': [" + Song + "]}}"))
        {
            Singer singer = Start(service);
            var output = new StringWriter();
            Console.SetOut(output);
            // The only song already exists at creation, so there is nothing new.
            Assert.False(singer.Monit());
            service.Publish("{'u1': {'nickname': '小雨', 'ugclist': [" + New + ", " + Song + "]}}");
            // Each call downloads only the oldest new song, here s2 at 1790000001. s3 comes on the
            // next call, with '/' in its title saved as '_'.
            Assert.True(singer.Monit());
            Assert.Contains("下载成功:第一,最大时间戳为1790000001", output.ToString());
            Assert.Equal("audio", File.ReadAllText(Path.Combine(service.Folder, "小雨-第一.m4a")));
            Assert.False(File.Exists(Path.Combine(service.Folder, "小雨-夜_曲.m4a")));
            Assert.True(singer.Monit());
            Assert.Equal("video", File.ReadAllText(Path.Combine(service.Folder, "小雨-夜_曲.m4a")));
            Assert.False(singer.Monit());
            // Song s4 has a null media value, so its download fails. Monit still returns true, and
            // no third file appears.
            service.Publish("{'u1': {'nickname': '小雨', 'ugclist': [{'shareid': 's4', 'title': 'x', 'time': 1790000003, 'video': false, 'media': null}, " + New + "]}}");
            Assert.True(singer.Monit());
            Assert.Contains("下载失败", output.ToString());
            Assert.Equal(2, Directory.GetFiles(service.Folder, "*.m4a").Length);
        }
    }

    [Fact]
    public void KeepsAFileThatExists()
    {
        using (var service = new Service("{'u1': {'nickname': '小雨', 'ugclist': []}}"))
        {
            Singer singer = Start(service);
            File.WriteAllText(Path.Combine(service.Folder, "小雨-晴天.m4a"), "mine");
            service.Publish("{'u1': {'nickname': '小雨', 'ugclist': [" + Song + "]}}");
            Assert.True(singer.Monit());
            Assert.Equal("mine", File.ReadAllText(Path.Combine(service.Folder, "小雨-晴天.m4a")));
            Assert.Equal("小雨", singer.Name);
            // The folder started with just one .m4a file and it still says mine, so the download
            // was saved under a second name.
            Assert.Equal(2, Directory.GetFiles(service.Folder, "*.m4a").Length);
        }
    }
}
