global using Xunit;

// The program keeps this device's identity in one static (DeviceIdentity.Current), which every new
// test database loads; the classes run one after another so none reads another's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
