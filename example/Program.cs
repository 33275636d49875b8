using System;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.WebSocketUtilities;

// Prints each workspace that the user service creates, until Enter or the end of the input. The
// API key is the one argument; the service URL comes from the environment variable named by
// Constants.UserServicesUrl.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <api key>");
    return 2;
}

try
{
    var userServices = new HttpUserServicesFacade(Environment.GetEnvironmentVariable(Constants.UserServicesUrl));
    using var client = new UserServicesWebSocketClient(new ClientWebSocketFactory(), userServices,
        TimeSpan.FromSeconds(30), new ConsoleTraceLogger(), args[0]);
    client.WorkspaceCreated += (sender, e) =>
        Console.WriteLine($"Workspace created: {e.Workspace.Name} ({e.Workspace.Id})");

    await client.ConnectAsync();
    Console.WriteLine("Watching for new workspaces; press Enter to stop.");
    Console.ReadLine();
    await client.CloseAsync();
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}
