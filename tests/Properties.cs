using Xunit;

// The Uploader's tests share its static client settings and the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
