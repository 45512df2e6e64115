// Part of the stand-in for the Unity engine: the player's part. Starts the client through the host with the
// command-line arguments passed through and runs frames until it quits; the exit code is the client's.
using UnityEngine;

Host.Start(typeof(Selbevan.Client.SelbevanApp).Assembly, args);
return Host.Run();
