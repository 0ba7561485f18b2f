using Xunit;

// The add-in keeps process-wide state (sign-in state, command runtime, registry); tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
