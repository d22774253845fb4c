using KRResources.Queue;
using MineVan.KRWebView.Model;

namespace MineVan.Tests;

public class KRTaskStackTests
{
    /// <summary>
    /// A task item as KRWebViewController makes one, its actions logged instead of reaching a module.
    /// </summary>
    private static KRTaskItem Task(string bundle, KRTaskType type, List<string> log)
    {
        string name = bundle + ":" + type;
        return new KRTaskItem("g10-queue", bundle, type, new KRH5CallClientModel(),
            executeAction: () => log.Add("start " + name),
            stopAction: () => log.Add("stop " + name),
            resumeAction: () => log.Add("recheck " + name));
    }

    [Fact]
    public void ASecondTask_AsksToPreemptTheRunningOne_AndAConfirmSwitchesToIt()
    {
        var stack = KRTaskStack.Instance;
        stack.CancelAll();
        var log = new List<string>();
        var update = Task("default", KRTaskType.UPDATE, log);
        var repair = Task("hd", KRTaskType.REPAIR, log);
        KRTaskItem? asked = null;

        stack.SubmitTask(update, current => asked = current);
        stack.SubmitTask(repair, current => asked = current);
        Assert.Same(update, asked);
        Assert.Equal(["start default:UPDATE"], log);

        stack.OnConfirmResult(true);
        Assert.Same(repair, stack.GetCurrentTask());
        Assert.Equal(["start default:UPDATE", "stop default:UPDATE", "start hd:REPAIR"], log);

        // When the repair ends, the update of another bundle of the same game comes back through its recheck.
        stack.OnCurrentTaskFinished(repair);
        Assert.Same(update, stack.GetCurrentTask());
        Assert.Equal("recheck default:UPDATE", log[^1]);
        stack.CancelAll();
    }
}
