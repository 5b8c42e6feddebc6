using Xunit;

// The agent keeps its services in process-wide statics (InformationManager.g_*, PolicyUtilities,
// sockets under /var/xdl): test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
