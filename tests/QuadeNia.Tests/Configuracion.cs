// Las pruebas comparten estado estático del programa (sesión, árbol, sync root): una a la vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
