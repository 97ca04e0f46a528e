// Stand-in for Apple Mobile Device Service: runs until Ctrl+C.
using AppleMobileDevice;

using var service = new AppleMobileDeviceService();
service.Start();
Console.WriteLine("Apple Mobile Device Service stand-in on 127.0.0.1:27015, one USB phone attached. Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
