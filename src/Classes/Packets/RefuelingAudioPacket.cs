/*
 * Tells other peers to play the refuel sound chain at a world position. additionalTime is the
 * refill duration that stretches the looping sound. Fields are written and read in matching order.
 */
using Fika.Core.Networking;
using LiteNetLib.Utils;
using UnityEngine;                         

namespace StationRefuelling.Classes.Packets
{
    internal struct RefuelingAudioPacket : INetSerializable
    {
        public Vector3 objectPosition { get; set; }
        public float additionalTime { get; set; }

        public void Deserialize(NetDataReader reader)
        {
            objectPosition = reader.GetVector3();
            additionalTime = reader.GetFloat();
        }
        public void Serialize(NetDataWriter writer)
        {
            writer.Put(objectPosition);
            writer.Put(additionalTime);
        }
    }
}
