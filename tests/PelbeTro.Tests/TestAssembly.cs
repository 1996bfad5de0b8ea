// The program keeps its settings in one Preferences file and in static state (Appsetting, the
// server addresses), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
