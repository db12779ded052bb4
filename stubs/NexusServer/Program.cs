// Stands in for the Nexus server: start with `dotnet run --project stubs/NexusServer -- --urls http://127.0.0.1:50051`.
NexusServer.NexusServerApp.Build(args).Run();
