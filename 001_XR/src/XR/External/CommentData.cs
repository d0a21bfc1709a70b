/*
 * Holds the details of one comment as plain public fields, from its author, model and component to
 * its text or binary payload and position strings. ToString turns all of these into a one-line
 * summary, except displayOffset.
 */
using System;

namespace XR.External
{
    /// <summary>
    ///     Holds the data of a single comment placed on a model.
    /// </summary>
    public class CommentData
    {
        public string sessionName;
        public string author;
        public Guid commentId;
        public Guid modelId;
        public string componentInstance;
        public string type;
        public string fileExtension;
        public string text;
        public byte[] data;
        public string userPosition;
        public string userRotation;
        public string modelPosition;
        public string displayOffset;
        public string experienceName;

        // Return a string which represents this object.
        public override string ToString()
        {
            // The data payload appears only as its byte count, and a null array prints as 0. The
            // key "model=" appears twice: first for modelId, then for modelPosition.
            return $"session={sessionName}, author={author}, comment={commentId}, " +
                   $"model={modelId}, component={componentInstance}, " +
                   $"type={type}, ext={fileExtension}, text={text}, data={(data == null ? 0 : data.Length)}, " +
                   $"user={userPosition}/{userRotation}, model={modelPosition}, exp={experienceName}, placement={PlacementType}";
        }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string PlacementType = string.Empty;
    }
}
