/*
 * Defines the XML shape of a slot file. SaveData is the root, and each SavedItem mirrors one
 * SerializedValuable, with position and rotation split into separate floats. SavedItem converts in
 * both directions.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ItemPersistenceMod
{
    [Serializable]
    [XmlRoot("SaveData")]
    public class SaveData
    {
        /// <summary>
        /// XmlElement on a list writes each item as its own &lt;Items&gt; element directly under
        /// &lt;SaveData&gt;, with no wrapper element.
        /// </summary>
        [XmlElement("Items")]
        public List<SavedItem> Items { get; set; } = new List<SavedItem>();
    }

    [Serializable]
    public class SavedItem
    {
        [XmlElement("PrefabName")]
        public string PrefabName { get; set; }
        
        [XmlElement("PosX")]
        public float PosX { get; set; }
        
        [XmlElement("PosY")]
        public float PosY { get; set; }
        
        [XmlElement("PosZ")]
        public float PosZ { get; set; }
        
        [XmlElement("RotX")]
        public float RotX { get; set; }
        
        [XmlElement("RotY")]
        public float RotY { get; set; }
        
        [XmlElement("RotZ")]
        public float RotZ { get; set; }
        
        [XmlElement("RotW")]
        public float RotW { get; set; }
        
        [XmlElement("DollarValueOriginal")]
        public float DollarValueOriginal { get; set; }
        
        [XmlElement("DollarValueCurrent")]
        public float DollarValueCurrent { get; set; }
        
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to deserialize.
        /// </summary>
        public SavedItem() {}
        
        public SavedItem(SerializedValuable valuable)
        {
            PrefabName = valuable.prefabName;
            PosX = valuable.relativePosition.x;
            PosY = valuable.relativePosition.y;
            PosZ = valuable.relativePosition.z;
            RotX = valuable.rotation.x;
            RotY = valuable.rotation.y;
            RotZ = valuable.rotation.z;
            RotW = valuable.rotation.w;
            DollarValueOriginal = valuable.dollarValueOriginal;
            DollarValueCurrent = valuable.dollarValueCurrent;
        }
        
        /// <summary>
        /// Reverses the constructor above, so a save and load round trip returns the same name,
        /// position, rotation and values.
        /// </summary>
        public SerializedValuable ToSerializedValuable()
        {
            SerializedValuable valuable = new SerializedValuable();
            valuable.prefabName = PrefabName;
            valuable.relativePosition = new UnityEngine.Vector3(PosX, PosY, PosZ);
            valuable.rotation = new UnityEngine.Quaternion(RotX, RotY, RotZ, RotW);
            valuable.dollarValueOriginal = DollarValueOriginal;
            valuable.dollarValueCurrent = DollarValueCurrent;
            return valuable;
        }
    }
}
