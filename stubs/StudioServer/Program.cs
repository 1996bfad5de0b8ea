// Stand-in for the studio's servers: see StudioServerApp.cs.
StudioServer.StudioServerApp.Build(args).Run();
