/*
 * Position, rotation and scale of a placed object, defaulting to zero position, identity rotation
 * and unit scale. LoadData and SaveData share one fixed binary layout of ten floats, and Serialize
 * stores the same three values under named keys. Only Pos can be set on its own; rotation and
 * scale change only through the constructors or Set.
 */
using UnityEngine;
using System.IO;
using Drasario.Serialization;
using BinaryWriter = System.IO.BinaryWriter;

namespace Drasario.Terrain
{
    public class TransformData : ISerializable
    {
        private Vector3 _pos = Vector3.zero;
        public Vector3 Pos { get => _pos; set { _pos = value; } }

        private Quaternion _rot = Quaternion.identity;
        public Quaternion Rot { get => _rot; }

        private Vector3 _scale = Vector3.one;
        public Vector3 Scale { get => _scale; }

        public TransformData(Vector3 pos, Quaternion quaternion, Vector3 scale)
        {
            _pos = pos;
            _rot = quaternion;
            _scale = scale;
        }

        public TransformData()
        {
            _pos = Vector3.zero;
            _rot = Quaternion.identity;
            _scale = Vector3.one;
        }

        public TransformData(TransformData copy)
        {
            // Copies the three struct values, so the new object changes independently of the
            // source.
            _pos = copy._pos;
            _rot = copy._rot;
            _scale = copy._scale;
        }

        public void Set(Vector3 pos, Quaternion quaternion, Vector3 scale)
        {
            _pos = pos;
            _rot = quaternion;
            _scale = scale;
        }

        /// <summary>
        /// Layout is position x, y, z, then rotation x, y, z, w, then scale x, y, z, 40 bytes in
        /// all; the version argument does not change the layout.
        /// </summary>
        public void LoadData(BinaryReader binaryReader, byte version)
        {
            //Pos
            _pos.x = binaryReader.ReadSingle();
            _pos.y = binaryReader.ReadSingle();
            _pos.z = binaryReader.ReadSingle();

            //Rot
            _rot.x = binaryReader.ReadSingle();
            _rot.y = binaryReader.ReadSingle();
            _rot.z = binaryReader.ReadSingle();
            _rot.w = binaryReader.ReadSingle();

            //Scale
            _scale.x = binaryReader.ReadSingle();
            _scale.y = binaryReader.ReadSingle();
            _scale.z = binaryReader.ReadSingle();
        }

        /// <summary>
        /// Writes the ten floats in the order LoadData reads them, so the two methods must change
        /// together.
        /// </summary>
        public void SaveData(BinaryWriter binaryWriter)
        {
            //Pos
            binaryWriter.Write(_pos.x);
            binaryWriter.Write(_pos.y);
            binaryWriter.Write(_pos.z);

            //Rot
            binaryWriter.Write(_rot.x);
            binaryWriter.Write(_rot.y);
            binaryWriter.Write(_rot.z);
            binaryWriter.Write(_rot.w);

            //Scale
            binaryWriter.Write(_scale.x);
            binaryWriter.Write(_scale.y);
            binaryWriter.Write(_scale.z);
        }

        //----------------------------------------------------------------------------------------------------------
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // Uses the keys Pos, Rot and Scale, passing the Unity vector and quaternion values
            // whole to the serializer.
            serializer.Serialize(ref _pos, "Pos");
            serializer.Serialize(ref _rot, "Rot");
            serializer.Serialize(ref _scale, "Scale");
        }
    }
}
