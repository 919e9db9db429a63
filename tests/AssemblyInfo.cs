using Xunit;

// The device tests drive stand-ins in real time; one test at a time keeps their timing.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
