/*
 * Drives a StreamSession over a real loopback TCP pair. The test holds the phone end, sends
 * messages framed with MessageFramer and reads the host's replies with a MessageDecoder, while
 * session events arrive through a blocking queue. The tests check the handshake reply, and that a
 * wrong version or undecodable bytes end the session with an Ended event and a closed socket.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using DuoDisplay.Core.Protocol;
using DuoDisplay.Windows.App;

namespace DuoDisplay.Tests;

public class StreamSessionTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>A session on one end of a loopback pair, as the controller starts it; the phone holds the other.</summary>
    private static (Socket Phone, BlockingCollection<StreamSession.Event> Events) Connect()
    {
        // Port 0 lets the system pick a free port, so these tests need no fixed port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var phone = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        phone.Connect(listener.LocalEndpoint);
        var host = listener.AcceptSocket();
        // Stopping the listener only ends new accepts; the accepted host socket stays connected.
        listener.Stop();
        // Without a timeout, a missing reply would hang the test instead of failing it.
        phone.ReceiveTimeout = 10_000;
        var events = new BlockingCollection<StreamSession.Event>();
        new StreamSession(host, Transport.Wifi, Task.CompletedTask, events.Add).Start();
        return (phone, events);
    }

    private static Message Receive(Socket phone)
    {
        var decoder = new MessageDecoder();
        var buffer = new byte[1024];
        while (true)
        {
            var received = phone.Receive(buffer);
            Assert.NotEqual(0, received);
            // Reads until at least one whole message is decoded and returns the first; anything
            // decoded after it in the same read is dropped, and a zero-byte read means the host
            // closed first.
            if (decoder.Append(buffer.AsSpan(0, received)) is [var message, ..]) return message;
        }
    }

    [Fact]
    public void HelloIsAccepted()
    {
        var (phone, _) = Connect();
        using (phone)
        {
            phone.Send(MessageFramer.Encode(new Message.Hello(DuoProtocol.Version, new PixelSize(1170, 2532), 3)));
            Assert.Equal(Message.Accept.Instance, Receive(phone));
        }
    }

    [Fact]
    public void WrongVersionIsRejectedAndEndsTheSession()
    {
        var (phone, events) = Connect();
        using (phone)
        {
            phone.Send(MessageFramer.Encode(new Message.Hello(2, new PixelSize(1170, 2532), 3)));
            Assert.Equal(new Message.Reject(RejectionReason.VersionMismatch, DuoProtocol.Version), Receive(phone));
            Assert.True(events.TryTake(out var ended, Wait));
            Assert.Equal(new StreamSession.Event.Ended("아이폰 앱 버전이 맞지 않아요"), ended);
            // A zero-byte read shows the host closed its end after sending the rejection.
            Assert.Equal(0, phone.Receive(new byte[16]));
        }
    }

    [Fact]
    public void BytesThatAreNotAMessageEndTheSession()
    {
        var (phone, events) = Connect();
        using (phone)
        {
            phone.Send([0, 0, 0, 0]);
            Assert.True(events.TryTake(out var ended, Wait));
            Assert.Equal(new StreamSession.Event.Ended("잘못된 데이터를 받아 연결을 끊었어요"), ended);
            Assert.Equal(0, phone.Receive(new byte[16]));
        }
    }
}
