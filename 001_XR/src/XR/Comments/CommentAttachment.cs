/*
 * Declares an empty subclass of BaseCommentAttachment that adds no members of its own.
 */
using UnityEngine;
using XR.External;
using XR.General;
using XR.Utility;

namespace XR.Comments
{
    public class CommentAttachment : BaseCommentAttachment
    {
    }
}
