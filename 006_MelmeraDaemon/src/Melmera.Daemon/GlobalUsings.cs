// The daemon's types live in several namespaces; the JSON context and the start see them all.
global using Daemon.Protocol;
global using RALRAREX.Networking.TapClient;
global using TAPClient;
