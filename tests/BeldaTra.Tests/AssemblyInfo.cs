using Xunit;

// The phone (DeviceHost, Xamarin.Forms) is static: tests that start a Phone run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
