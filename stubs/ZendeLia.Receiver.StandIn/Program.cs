// Stand-in for the file service: it is not the real service. It serves sign-in, licence, public IP,
// trusted senders, the Gateway inbox, Intake, signaling and the desktop-receiver page on a loopback
// URL so the receiver can be tried and tested on this machine.
using ZendeLia.Receiver.StandIn;

var app = StandInServer.Create(args);
app.Run();
