using Xunit;

// PluginContext and the plug-in's storage are static: the tests share one host and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelCellPaymentPlugin.Tests
{
    [CollectionDefinition("host")]
    public class HostCollection
    {
    }
}
