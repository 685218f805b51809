// Stand-in for the GardeVo bridge (Xero "xero-blue" and QuickBooks "qbo" dialects) and its partner
// sign-in service, which can't be had here. Starts both on 127.0.0.1 over https; see StandInServer.
using Jalsavo.Stubs;

var app = await StandInServer.StartAsync(args);
await app.WaitForShutdownAsync();
