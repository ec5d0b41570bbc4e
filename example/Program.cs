using System;
using Agilent.TMFramework.Connectivity;

// Example.exe server: sends each line of standard input to every client.
// Example.exe client: prints each message from the server.
// Each ends at the end of its standard input.
class Program
{
    static void Main(string[] args)
    {
        bool server = args.Length > 0 && args[0] == "server";
        CommunicationControl link = new CommunicationControl(
            server ? CommunicationControl.ConnectType.Server : CommunicationControl.ConnectType.Client,
            message => Console.WriteLine("received: " + message));
        Console.WriteLine(server ? "server: type lines to send" : "client: connected");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (server)
                link.WriteToClients(line);
        }
        link.Dispose();
    }
}
