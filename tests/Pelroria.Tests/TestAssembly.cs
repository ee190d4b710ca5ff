using Xunit;

// The stand-ins keep one adapter and one set of modules for the whole run, and WinForms wants one
// thread at a time: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
