using NorvaNo.Core;
using NorvaNo.Core.SingleInstance;

namespace NorvaNo.Tests.Core;

public sealed class CoreRulesTests
{
    [Fact]
    public async Task An_approval_decision_arms_after_its_delay_and_is_honoured_once()
    {
        var gate = new ApprovalArmingGate();
        var key = ApprovalArmingGate.DecisionKey("approval-1", "hash-a");
        // Rendering starts the arming delay, so a click before it has passed is refused.
        gate.SyncRenderedDecisions([key]);

        Assert.False(gate.TryHonourClick(key));
        // The extra 100 ms keeps timer granularity from landing the click just short of the delay.
        await Task.Delay(ApprovalArmingGate.ArmingDelay + TimeSpan.FromMilliseconds(100));
        // Re-syncing a key that is still rendered must keep its original render time, or this
        // click would be refused again.
        gate.SyncRenderedDecisions([key]);
        Assert.True(gate.TryHonourClick(key));
        // An honoured click spends the decision.
        Assert.False(gate.TryHonourClick(key));

        // The same approval with another action hash is a new decision that must arm again.
        var changed = ApprovalArmingGate.DecisionKey("approval-1", "hash-b");
        // The rendered set now holds only the new key.
        gate.SyncRenderedDecisions([changed]);
        Assert.False(gate.TryHonourClick(changed));
    }

    [Fact]
    public void A_second_instance_is_secondary_and_its_activation_reaches_the_primary()
    {
        var dataRoot = Directory.CreateTempSubdirectory("norvano-guard-").FullName;
        try
        {
            using var primary = SingleInstanceGuard.Acquire(dataRoot, logger: null);
            using var activated = new ManualResetEventSlim();
            // The handler is attached before the server starts, so an early activation cannot be
            // missed.
            primary.ActivationRequested += activated.Set;
            primary.StartServer();

            // Same data root, so this must lose to the guard acquired above.
            using var secondary = SingleInstanceGuard.Acquire(dataRoot, logger: null);

            Assert.True(primary.IsPrimary);
            Assert.False(secondary.IsPrimary);
            Assert.True(secondary.TrySendActivation(TimeSpan.FromSeconds(3)));
            Assert.True(activated.Wait(TimeSpan.FromSeconds(3)));
        }
        finally
        {
            Directory.Delete(dataRoot, recursive: true);
        }
    }
}
