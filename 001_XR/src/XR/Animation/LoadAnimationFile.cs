using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace XR.Animation
{
    /// <summary>
    /// Loads the animation data (root "Framesets", an AnimationDefinition) of animation experiences.
    /// It can be loaded from a single .zip file or from a list of .zip files, one definition per file.
    /// </summary>
    public class LoadAnimationFile : IExperienceFileLoader
    {
        /// <summary>
        /// Name of the animation data inside each experience package.
        /// </summary>
        public const string ANIMATION_XML_FILENAME = "animation.xml";

        public AnimationDefinition AnimationDefinition { get; private set; }
        public List<AnimationDefinition> AnimationDefinitions { get; private set; }

        /// <summary>
        /// Load the file from the specified .zip file.
        /// Returns false if an error occurs (with the error message)
        /// </summary>
        public bool LoadFromZip(string zipFile, out string error)
        {
            AnimationDefinitions = new List<AnimationDefinition>();

            AnimationDefinition = ReadDefinition(new XmlSerializer(typeof(AnimationDefinition)), zipFile, out error);
            if (AnimationDefinition != null)
            {
                AnimationDefinitions.Add(AnimationDefinition);
            }

            return AnimationDefinition != null;
        }

        /// <summary>
        /// Loads one definition from each .zip file, in the order given. The first file that fails
        /// stops the load and returns false with its error.
        /// </summary>
        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = string.Empty;

            AnimationDefinition = null;
            AnimationDefinitions = new List<AnimationDefinition>();

            var serializer = new XmlSerializer(typeof(AnimationDefinition));
            for (int i = 0; i < zipFiles.Count; ++i)
            {
                AnimationDefinition definition = ReadDefinition(serializer, zipFiles[i], out error);
                if (definition == null)
                {
                    AnimationDefinitions.Clear();
                    return false;
                }

                AnimationDefinitions.Add(definition);
            }

            if (AnimationDefinitions.Count == 0)
            {
                error = "No animation data was given.";
                return false;
            }

            AnimationDefinition = AnimationDefinitions[0];
            return true;
        }

        /// <summary>
        /// Reads the animation data of one package, or returns null with the reason in error.
        /// </summary>
        static AnimationDefinition ReadDefinition(XmlSerializer serializer, string zipFile, out string error)
        {
            error = string.Empty;

            try
            {
                if (!File.Exists(zipFile))
                {
                    error = "The experience package file could not be found!";
                    return null;
                }

                using (Stream entryStream = ZipUtilities.GetZipFile(zipFile, ANIMATION_XML_FILENAME))
                {
                    if (entryStream == null)
                    {
                        error = "The animation data could not be found!";
                        return null;
                    }

                    // No DTD and no resolver, so the package's XML cannot pull in other files.
                    XmlReaderSettings readerSettings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };

                    using (XmlReader reader = XmlReader.Create(entryStream, readerSettings))
                    {
                        var definition = (AnimationDefinition)serializer.Deserialize(reader);

                        if (definition.AnimationFrameset == null || definition.AnimationFrameset.Count == 0)
                        {
                            error = "The animation data holds no framesets.";
                            return null;
                        }

                        // The playback code walks FramesetCount entries, so it must not count more
                        // framesets than the file holds.
                        if (definition.FramesetCount <= 0 || definition.FramesetCount > definition.AnimationFrameset.Count)
                        {
                            definition.FramesetCount = definition.AnimationFrameset.Count;
                        }

                        return definition;
                    }
                }
            }
            catch (Exception ex)
            {
                error = "Failed to process the animation data:\n" + ex.Message;
                return null;
            }
        }
    }
}
