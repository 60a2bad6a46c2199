// Stand-in for the 3D-model generation service (no AI; see Server.cs).
ModelStudio.Server.Create(args).Run();
