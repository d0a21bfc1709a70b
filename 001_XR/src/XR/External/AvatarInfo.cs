/*
 * Holds an avatar description as two strings, a comma-separated settings list and an HTML-style
 * colour, and exposes typed views over them. Each property splits Avatar again on every read and
 * looks up its own key through ValueForKey; only the colour is cached. Missing or empty values
 * fall back to Neutral, None or an empty body.
 */
using System;
using UnityEngine;
using XR.Utility;
using XRServer;

namespace XR.External
{
    public class AvatarInfo
    {
        public string Avatar;
        public string Colour;

        /// <summary>
        /// Color.clear doubles as the "not yet parsed" marker, so a Colour that parses to clear
        /// itself is parsed again on every read.
        /// </summary>
        private Color _colour = Color.clear;

        public Color AvatarColour
        {
            get
            {
                if (_colour == Color.clear)
                {
                    // When the parse succeeds, the result is stored in _colour, which serves as
                    // the cache for later reads.
                    ColorUtility.TryParseHtmlString(Colour, out _colour);
                }

                return _colour;
            }
        }

        public AvatarGender Gender
        {
            get
            {
                if (!string.IsNullOrEmpty(this.Avatar))
                {
                    string gender = this.Avatar.Split(',').ValueForKey("Gender");
                    if (!string.IsNullOrEmpty(gender))
                    {
                        // Enum.Parse is case-sensitive and throws on a name the enum does not
                        // define, unlike EyeWear, which uses a case-insensitive TryParse.
                        return (AvatarGender)Enum.Parse(typeof(AvatarGender), gender);
                    }
                }

                return AvatarGender.Neutral;
            }
        }

        public AvatarBody Body
        {
            get
            {
                // Starts empty and ORs in flags: Head and Body both "true" give Head | Torso,
                // while missing or non-boolean values leave their flag off.
                AvatarBody body = AvatarBody.None;

                if (!string.IsNullOrEmpty(this.Avatar))
                {
                    string[] settings = this.Avatar.Split(',');

                    string value = settings.ValueForKey("Head");
                    if (!string.IsNullOrEmpty(value) && bool.TryParse(value, out bool hasHead) && hasHead)
                    {
                        body |= AvatarBody.Head;
                    }

                    value = settings.ValueForKey("Body");
                    if (!string.IsNullOrEmpty(value) && bool.TryParse(value, out bool hasTorso) && hasTorso)
                    {
                        body |= AvatarBody.Torso;
                    }
                }

                return body;
            }
        }

        public AvatarEyewear EyeWear
        {
            get
            {
                if (!string.IsNullOrEmpty(this.Avatar))
                {
                    string eyewear = this.Avatar.Split(',').ValueForKey("Eyewear");
                    if (!string.IsNullOrEmpty(eyewear))
                    {
                        // Case-insensitive parse, so "sunglasses" and "Sunglasses" match alike; an
                        // unknown name yields None instead of throwing.
                        return Enum.TryParse(eyewear, true, out AvatarEyewear parsed) ? parsed : AvatarEyewear.None;
                    }
                }

                return AvatarEyewear.None;
            }
        }

        public AvatarHeadwear HeadWear
        {
            get
            {
                if (!string.IsNullOrEmpty(this.Avatar))
                {
                    string headwear = this.Avatar.Split(',').ValueForKey("Headwear");
                    if (!string.IsNullOrEmpty(headwear))
                    {
                        // Parsed the same way as Gender: case-sensitive, and throwing on an
                        // unknown name.
                        return (AvatarHeadwear)Enum.Parse(typeof(AvatarHeadwear), headwear);
                    }
                }

                return AvatarHeadwear.None;
            }
        }
    }
}
