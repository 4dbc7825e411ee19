// The host stand-in keeps game state behind static game structs and binds loopback ports, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
