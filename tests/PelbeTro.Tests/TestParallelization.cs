// The program keeps its state in process-wide statics (Preferences, Appsetting, TimeSeriesStore,
// CreationCardStore): the "studio" and "CreatVideo" collections both write them (chart type, series,
// titles, video size), so collections run one after another rather than side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
