namespace ServerParity.Core.History;

// A difference that is present in both runs but whose detail has
// changed. Previous and Current hold the full before and after, so a
// front end can show exactly what differs.
public sealed record ChangedDifference(RunDiffKey Previous, RunDiffKey Current);
