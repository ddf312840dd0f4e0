using Xunit;

// SpacesLib keeps its session, clients and environment in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
