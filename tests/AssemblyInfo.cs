using Xunit;

// The tests share one admin pipe name, one dashboard port and Hangfire's current storage.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
