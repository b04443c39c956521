// Several parts' tests change process-wide state (HOME, PATH, NORVANO_DATA_DIR) or start programs
// on fixed loopback ports, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
