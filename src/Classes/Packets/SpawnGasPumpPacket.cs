/*
 * Carries a pump position from the server so that each receiving peer builds the same refuel point
 * there through SpawnRefuelPoint.
 */
using Fika.Core.Networking;
using LiteNetLib.Utils;
using UnityEngine;                         

namespace StationRefuelling.Classes.Packets
{
    internal struct SpawnGasPumpPacket : INetSerializable
    {
        public Vector3 pumpPosition { get; set; }
        public void Deserialize(NetDataReader reader)
        {
            pumpPosition = reader.GetVector3();
        }
        public void Serialize(NetDataWriter writer)
        {
            writer.Put(pumpPosition);
        }
    }
}
