// The plug-in, the stand-in game and Lang keep their state in statics, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
