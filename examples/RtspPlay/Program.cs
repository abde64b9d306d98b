/*
 * Plays one RTSP stream through RtspClient and prints a line for each frame and for each change
 * of liveness, packet loss and RTCP activity, until the given number of seconds has passed or
 * Enter is pressed.
 * Usage: RtspPlay URI normal|multicast|unicast|tcp|ssm GROUP PORT [USER PASSWORD] [--seconds N]
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ion.Framework.Helpers;
using VelmeRio;

List<string> arguments = new List<string>(args);
int seconds = 0;
int secondsAt = arguments.IndexOf("--seconds");
if (secondsAt >= 0 && secondsAt + 1 < arguments.Count)
{
    seconds = int.Parse(arguments[secondsAt + 1]);
    arguments.RemoveRange(secondsAt, 2);
}
RtspClient client = new RtspClient();
// ssm takes the group to join and its RTP port after the mode.
if (arguments.Count >= 4 && arguments[1] == "ssm")
{
    client.SSMGroup = IPAddressEx.Parse(arguments[2]);
    client.SSMPort = int.Parse(arguments[3]);
    arguments.RemoveRange(2, 2);
}
if (arguments.Count != 2 && arguments.Count != 4)
{
    Console.Error.WriteLine("usage: RtspPlay URI normal|multicast|unicast|tcp|ssm GROUP PORT [USER PASSWORD] [--seconds N]");
    return 2;
}

client.Name = "RtspPlay";
client.Uri = arguments[0];
client.StreamMode = arguments[1];
if (arguments.Count == 4)
{
    client.Username = arguments[2];
    client.Password = arguments[3];
}
client.NewData += (sender, frame) => Console.WriteLine("frame {0} {1} bytes", frame.MediaType, frame.Length);
client.LivenessChanged += (sender, live) => Console.WriteLine("live {0}", live);
client.PacketLost += (sender, lost) => Console.WriteLine("lost {0} packets", lost);
client.RtcpActive += (sender, active) => Console.WriteLine("rtcp {0}", active);
client.NewSetParameters += (sender) => Console.WriteLine("parameter sets changed");
client.Start();

// Stops after the given seconds, or on Enter where there is a console to read.
ManualResetEventSlim stop = new ManualResetEventSlim();
Thread reader = new Thread(() => { if (Console.ReadLine() != null) stop.Set(); });
reader.IsBackground = true;
reader.Start();
stop.Wait(seconds > 0 ? seconds * 1000 : Timeout.Infinite);
client.Stop();
return 0;
