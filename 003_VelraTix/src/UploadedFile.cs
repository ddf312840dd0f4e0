/*
 * Stands for a file already stored in a Space and listed by name alone: it reports zero size,
 * shows "Uploaded" as its size text, uses its name as its path, and compares and hashes by name.
 */
using System;
using log4net;
using Newtonsoft.Json;
using SpacesLib;

namespace VelraTix
{
    [Serializable]
    public class UploadedFile : UploadFile
    {
        public override long Size { get { return 0; } }

        [JsonIgnore]
        public override string SizeText { get { return "Uploaded"; } }

        public override string Path { get { return Name; } }

        public UploadedFile(SpaceFile spaceFile) : base()
        {
            Name = spaceFile.Name;
        }
        
        public override bool Equals(object obj)
        {
            return (obj is UploadedFile) && Name.Equals(((UploadedFile)obj).Name);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }
}
