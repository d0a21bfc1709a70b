/*
 * Wraps a string so that Netcode can carry it in network variables and RPCs, keeping the text
 * non-null after construction and after deserialisation. Extension methods convert arrays between
 * NGOString and string, and return empty arrays for null or empty input.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// Serialisation wrapper for a string value.
    /// Allows required conversion from FixedString64Bytes to String.
    /// </summary>
    public class NGOString : INetworkSerializable, IEquatable<NGOString>
    {
        private string _text;

        public NGOString()
        {
            _text = string.Empty;
        }

        public NGOString(string textValue)
        {
            // A null argument becomes empty, so ToString returns empty rather than null for text
            // built this way.
            _text = textValue == null ? string.Empty : textValue;
        }

        public bool hasText => !string.IsNullOrEmpty(_text);

        public void NetworkSerialize<T>(BufferSerializer<T> buffer) where T : IReaderWriter
        {
            if (buffer.IsWriter)
            {
                if (_text == null) 
                {
                    _text = string.Empty;
                }
                // Writing and reading use matching safe string calls; reading replaces _text with
                // the received value.
                buffer.GetFastBufferWriter().WriteValueSafe(_text);
            }
            else
            {
                buffer.GetFastBufferReader().ReadValueSafe(out _text);
                if (_text == null) 
                {
                    _text = string.Empty;
                }
            }
        }
        
        public override string ToString()
        {
            return _text;
        }
        
        public bool Equals(NGOString other)
        {
            // Uses ordinal string comparison, so two wrappers with empty text count as equal.
            return _text == null ? other._text == null : _text.Equals(other._text);
        }
    }

    public static class NGOStringExtensions
    {
        public static string[] ToArray(this NGOString[] ngoStrings)
        {
            if (ngoStrings == null || ngoStrings.Length == 0)
                return Array.Empty<string>();

            var strings = new string[ngoStrings.Length];
            
            for (var i = ngoStrings.Length - 1; i >= 0; --i)
            {
                // An element without text becomes an empty string; for example, an element built
                // from null and one holding "A" give "" and "A", each at the same index.
                strings[i] = ngoStrings[i].hasText ? ngoStrings[i].ToString() : string.Empty;
            }

            return strings;
        }

        public static NGOString[] ToNGOArray(this string[] strings)
        {
            if (strings == null || strings.Length == 0)
                return Array.Empty<NGOString>();

            var ngoStrings = new NGOString[strings.Length];
            
            for(var i = strings.Length - 1; i >= 0; --i)
            {
                // A null entry becomes an NGOString with empty text.
                ngoStrings[i] = new NGOString(strings[i]);
            }
            
            return ngoStrings;
        }
    }
}
