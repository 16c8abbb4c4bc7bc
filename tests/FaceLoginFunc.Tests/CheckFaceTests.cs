/*
 * Drives a CheckFace server over raw TCP the way the terminal does, then checks its replies, its
 * raised messages and its daily operation log. The class fixture starts one server for all tests,
 * and its Received queue collects every ReceiveMsg payload. Each test therefore tags its posts
 * with a fresh Guid so it can find its own entries.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FaceLoginFunc;

public class CheckFaceFixture
{
    public readonly int Port;
    public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

    public CheckFaceFixture()
    {
        // Binding port 0 lets the OS pick a free port, and the probe is stopped so the server can
        // bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var checkFace = new CheckFace("127.0.0.1", Port);
        checkFace.ReceiveMsg += msg => Received.Enqueue(msg);
    }
}

public class CheckFaceTests : IClassFixture<CheckFaceFixture>
{
    readonly CheckFaceFixture server;

    public CheckFaceTests(CheckFaceFixture server) { this.server = server; }

    // Posts as the terminal does, keeping its side open, and reads the reply until the server closes.
    // split sends the body a moment after headers that write Content-Length with no space.
    string Post(string body, bool split = false)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        var headers = "POST / HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nContent-Length:"
            + (split ? "" : " ") + bytes.Length + "\r\n\r\n";
        using var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Each Receive waits at most five seconds, so a server that never closes the connection
        // fails the test with a socket exception instead of hanging.
        client.ReceiveTimeout = 5000;
        client.Connect(IPAddress.Loopback, server.Port);
        client.Send(Encoding.UTF8.GetBytes(headers));
        // The pause makes the body arrive after the headers rather than in the same read.
        if (split) Thread.Sleep(200);
        client.Send(bytes);
        var reply = new MemoryStream();
        var buffer = new byte[4096];
        int len;
        while ((len = client.Receive(buffer)) > 0) reply.Write(buffer, 0, len);
        return Encoding.UTF8.GetString(reply.ToArray());
    }

    [Fact]
    public void ReceivesResultsRepliesRaisesAndLogs()
    {
        var id = Guid.NewGuid().ToString("N");
        const string ok = "HTTP/1.1 200 OK";
        const string json = "{\"message\":\"OK\",\"result\":0}";

        var reply = Post("{\"idNum\":\"" + id + "\",\"name\":\"张三\",\"resultStatus\":1}");
        Assert.StartsWith(ok, reply);
        Assert.EndsWith(json, reply);
        Assert.Contains(id + "|张三", server.Received);

        // resultStatus 0 still gets the same success reply but raises no message.
        reply = Post("{\"idNum\":\"" + id + "\",\"name\":\"李四\",\"resultStatus\":0}");
        Assert.EndsWith(json, reply);
        Assert.DoesNotContain(id + "|李四", server.Received);

        reply = Post("{\"idNum\":\"" + id + "\",\"name\":\"王五\",\"resultStatus\":1}", split: true);
        Assert.EndsWith(json, reply);
        Assert.Contains(id + "|王五", server.Received);

        // A body that is not JSON is also answered with the success JSON, and the failure shows
        // only in the log.
        reply = Post("not json " + id);
        Assert.EndsWith(json, reply);

        var log = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "Readme\\OpLog\\"
            + DateTime.Now.ToString("yyyyMM") + "\\FaceCheck_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        Assert.Contains("验证成功:" + id + "|张三", log);
        Assert.Contains("验证失败:" + id + "|李四", log);
        Assert.Contains("接收报文格式错误:", log);
        Assert.Contains("not json " + id, log);
        Assert.Contains("报错:", log);
    }
}
