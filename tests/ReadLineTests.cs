using System;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace SolsaRo.KillSwitch.Tests;

/// <summary>The pipe protocol's bounded read, over a pipe pair made by name.</summary>
public class ReadLineTests
{
    /// <summary>What the server reads of one line (200 bytes at most, 1 second) after the client sent it.</summary>
    private static string Read(string sent)
    {
        string name = "norvotec-test-" + Guid.NewGuid().ToString("N");
        using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            IAsyncResult wait = server.BeginWaitForConnection(null, null);
            client.Connect(5000);
            server.EndWaitForConnection(wait);
            byte[] data = Encoding.ASCII.GetBytes(sent);
            client.Write(data, 0, data.Length);
            client.Flush();
            return (string)Its.Call(Its.Type("KillSwitchService"), "ReadLine", server, 200, 1);
        }
    }

    [Fact]
    public void ALineIsReadWithoutItsLineEnd()
    {
        Assert.Equal("enable 1.2.3.4 1194 udp", Read("enable 1.2.3.4 1194 udp\r\n"));
    }

    [Fact]
    public void OverlongNonPrintableAndUnendedLinesAreRefused()
    {
        Assert.Null(Read(new string('a', 250) + "\n"));
        Assert.Null(Read("sta\u0001tus\n"));
        Assert.Null(Read("status"));
    }
}
