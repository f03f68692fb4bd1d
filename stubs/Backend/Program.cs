// Stand-in for the Lorrinia backend: starts the stand-in on the addresses given with --urls.
Lorrinia.Stubs.Backend.BackendApp.Build(args).Run();
