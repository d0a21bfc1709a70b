/*
 * Declares an empty subclass of BaseCommentsMediaDisplay that adds no members of its own.
 */
using XR.External;

namespace XR.Comments
{
    public class CommentsMediaDisplay : BaseCommentsMediaDisplay
    {
        
    }
}
