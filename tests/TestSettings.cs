using Xunit;

// Several parts' tests share Mono's registry (HKLM keys) and a few settings: run them one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
