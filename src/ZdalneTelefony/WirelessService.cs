/*
 * Holds the name, host, port and a pairing-or-connection flag of a wireless ADB service. ToString
 * builds its list text, for example "Parowanie · endpoint · name", with the endpoint formatted by
 * WirelessAdb.
 */
namespace ZdalneTelefony
{
    public sealed class WirelessService
    {
        public string Name { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }
        public bool IsPairing { get; private set; }

        public WirelessService(string name, string host, int port, bool isPairing)
        {
            Name = name;
            Host = host;
            Port = port;
            IsPairing = isPairing;
        }

        public override string ToString()
        {
            return (IsPairing ? "Parowanie" : "Połączenie") + " · " + WirelessAdb.Endpoint(Host, Port) + " · " + Name;
        }
    }
}
