using Xunit;

// The plug-in and the stand-in host keep their state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
