/*
 * Carries a finished refill to other peers: the player's NetId, the fuel item's id and an amount.
 * Deserialize reads the fields in the same order Serialize writes them, and the wire format
 * depends on that order.
 */
using LiteNetLib.Utils;
using UnityEngine;

namespace StationRefuelling.Classes.Packets
{
    // Packet
    internal struct FuelUpdatePacket : INetSerializable
    {
        public int PlayerID { get; set; }
        public string itemID { get; set; }
        public int FuelAmount { get; set; }

        public void Deserialize(NetDataReader reader)
        {
            PlayerID = reader.GetInt();
            itemID = reader.GetString();
            FuelAmount = reader.GetInt();
        }
        public void Serialize(NetDataWriter writer)
        {
            writer.Put(PlayerID);
            writer.Put(itemID);
            writer.Put(FuelAmount);
        }
    }
}
