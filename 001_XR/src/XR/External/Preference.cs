/*
 * Plain name and value pair held as two public strings.
 */
namespace XR.External
{
    public class Preference
    {
        public string Name;
        public string Value;
    }
}
