// The counters are process-wide and the program listens on one port: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
