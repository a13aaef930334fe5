// The engine stand-in and the physics plug-in keep one scene and one world per process, so the
// tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
