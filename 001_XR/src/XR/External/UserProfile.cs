/*
 * Plain user record with a Guid identifier and an email address.
 */
using System;

namespace XR.External
{
    public class UserProfile
    {
        public Guid Id;
        public string Email;
    }
}
