using Xunit;

// Several jobs read process-wide settings (environment variables, settings folders): run serially.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
