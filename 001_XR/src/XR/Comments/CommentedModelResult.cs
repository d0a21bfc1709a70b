/*
 * Immutable pair of a model id and an experience name.
 */
using System;
namespace XR.Comments
{
    public readonly struct CommentedModelResult
    {
        public readonly Guid modelId;
        public readonly string experienceName;

        public CommentedModelResult(Guid id, string expName)
        {
            modelId = id;
            experienceName = expName;
        }
    }
}
