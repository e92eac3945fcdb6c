/*
 * Holds a model source choice and an attach target choice as two public fields.
 */
using PELBEZA.Models;

namespace WallSplitting
{
    public sealed class SyncChoices
    {
        public ModelSourceChoice ModelSource;
        public AttachTargetChoice AttachTarget;
    }
}
