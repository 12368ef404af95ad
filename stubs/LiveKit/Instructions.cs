// Stand-in for the LiveKit Unity SDK's yield instructions: coroutines yield on them until the
// server has answered (IsDone), then read IsError.
using UnityEngine;

namespace LiveKit
{
    public abstract partial class AsyncInstruction : CustomYieldInstruction
    {
        public bool IsDone { get; private set; }
        public bool IsError { get; private set; }

        public override bool keepWaiting => !IsDone;

        internal void Finish(bool error)
        {
            if (IsDone) return;
            IsError = error;
            IsDone = true;
        }
    }

    public sealed partial class ConnectInstruction : AsyncInstruction { }

    public sealed partial class PublishTrackInstruction : AsyncInstruction
    {
        public LocalTrackPublication Publication { get; internal set; }
    }

    public sealed partial class UnpublishTrackInstruction : AsyncInstruction { }
}
