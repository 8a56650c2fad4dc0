using Xunit;

// The engine stand-in, the prefs store and the game's statics are process-wide, as in a player:
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
