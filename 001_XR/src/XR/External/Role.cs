/*
 * Plain role record with a string identifier and a string name.
 */
namespace XR.External
{
    public class Role
    {
        public string Id;
        public string Name;
    }
}
