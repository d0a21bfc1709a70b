/*
 * Marks an entry as none, a tag group or a single tag.
 */
using UnityEngine;

namespace DalriRa
{
    public enum CintooTagType
    {
        None,
        TagGroup,
        Tag
    }
}
