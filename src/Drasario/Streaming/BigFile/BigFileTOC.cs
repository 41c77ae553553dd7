/*
 * Holds the root of a big file's tree and saves it to, or loads it from, an indented JSON file
 * under the "TOC" key. Serialize writes the TOC version first and passes it down as the parent
 * version when it serializes the root, so the root's nodes see which TOC layout they belong to.
 * Unload releases the root's tree and drops the reference.
 */
using System.IO;
using Drasario.Common;

namespace Drasario.Streaming.BigFile
{
    public class BigFileTOC : Drasario.Serialization.ISerializable
    {
        protected const string TOC_JSON_KEY = "TOC";

        protected IBigFileRoot _root;

        protected BigFile _owner;

        public IBigFileRoot Root
        {
            get { return _root; }
            set { _root = value; }
        }

        public BigFileTOC(BigFile owner)
        {
            _owner = owner;
        }

        public virtual void Unload()
        {
            if (_root != null)
            {
                _root.Unload();
                _root = null;
            }
        }

        public void SaveToJson(string filename)
        {
            Drasario.Serialization.JsonEncoder encoder = new Drasario.Serialization.JsonEncoder();
            encoder.WithIndent = true;
            encoder.Open();
            encoder.BeginRootObject();
            {
                var bigFileTOC = this;
                // SerializeObject takes a ref, so this instance is placed in a local, and the
                // encoder writes the TOC through its Serialize.
                encoder.SerializeObject(ref bigFileTOC, TOC_JSON_KEY);
            }
            encoder.EndRootObject();
            encoder.Close();

            File.WriteAllText(filename, encoder.ToString());
        }

        public bool LoadFromJson(string filename)
        {
            var bigFileTOC = this;

            // A missing file is only a warning, while a failed decode is an error; both cases
            // return false.
            if (File.Exists(filename))
            {
                // Instantiates/Reads file
                string jsonContent = File.ReadAllText(filename);
                // Decodes under the same TOC key that SaveToJson writes, using a local that refers
                // to this instance.
                bool isLoaded = Drasario.Serialization.FastJsonDecoder.SerializeAll(jsonContent, ref bigFileTOC, TOC_JSON_KEY);

                if (!isLoaded)
                {
                    IDrasarioLogger.LogError<StreamingTags.BigFileTags>(GetType().Name, $"Big file TOC not loaded (\"{Path.GetFullPath(filename)}\")");
                    return false;
                }
            }
            else
            {
                IDrasarioLogger.LogWarning<StreamingTags.BigFileTags>(GetType().Name, $"Big file TOC not found (\"{Path.GetFullPath(filename)}\")");                
                return false;
            }

            return true;
        }

        public virtual byte GetTocSerializedLatestVersion()
        {
            // The base TOC version is 0; subclasses override this method to raise it.
            return 0;
        }

        public virtual void Serialize(Serialization.ISerializer serializer, byte parentDataVersion = 0)
        {
            byte tocVersion = GetTocSerializedLatestVersion();
            // Seralize version
            serializer.Serialize(ref tocVersion, "version");

            // The parameter is reassigned so the root receives the TOC version instead of the
            // caller's value.
            parentDataVersion = tocVersion;

            // Serialize file tree structure
            serializer.SerializeObject(ref _root, "BigFileRoot", parentDataVersion);
        }        
    }
}
