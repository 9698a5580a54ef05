/*
 * Captures one valuable relative to the truck interior: its prefab name, position and rotation in
 * the interior's local space, and its dollar values, with 100 used when the values cannot be read.
 */
using System;
using UnityEngine;

namespace ItemPersistenceMod
{
    [Serializable]
    public class SerializedValuable
    {
        public string prefabName;
        public Vector3 relativePosition;
        public Quaternion rotation;
        public float dollarValueOriginal;
        public float dollarValueCurrent;

        public SerializedValuable()
        {
        }

        public SerializedValuable(GameObject valuableObj, Transform truckInterior)
        {
            // Instantiated objects carry a "(Clone)" suffix; "Vase(Clone)" becomes "Vase".
            prefabName = valuableObj.name.Replace("(Clone)", "").Trim();
            
            // Converts into the interior's local space, scale included, so the point can be
            // restored against a truck placed anywhere.
            relativePosition = truckInterior.InverseTransformPoint(valuableObj.transform.position);
            // Rotation relative to the interior; multiplying the truck's rotation by this value
            // gives back the world rotation.
            rotation = Quaternion.Inverse(truckInterior.rotation) * valuableObj.transform.rotation;
            
            ValuableObject valuableComponent = valuableObj.GetComponent<ValuableObject>();
            if (valuableComponent != null)
            {
                dollarValueOriginal = valuableComponent.dollarValueOriginal;
                dollarValueCurrent = valuableComponent.dollarValueCurrent;
                
                // A value at or below zero triggers a second read of the same two fields by
                // reflection. A field that cannot be found, or any exception, sets that value to
                // 100.
                if (dollarValueOriginal <= 0 || dollarValueCurrent <= 0)
                {
                    try
                    {
                        System.Reflection.FieldInfo origValField = typeof(ValuableObject).GetField("dollarValueOriginal", 
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        System.Reflection.FieldInfo currValField = typeof(ValuableObject).GetField("dollarValueCurrent", 
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                            
                        if (origValField != null)
                            dollarValueOriginal = (float)origValField.GetValue(valuableComponent);
                        else
                            dollarValueOriginal = 100f;
                            
                        if (currValField != null)
                            dollarValueCurrent = (float)currValField.GetValue(valuableComponent);
                        else
                            dollarValueCurrent = 100f;
                    }
                    catch (Exception ex)
                    {
                        dollarValueOriginal = 100f;
                        dollarValueCurrent = 100f;
                        
                        if (ItemPersistenceModBase.instance != null)
                        {
                            ItemPersistenceModBase.instance.mls.LogError("Error accessing valuable values: " + ex.Message);
                        }
                    }
                }
            }
            else
            {
                // Objects without a ValuableObject component get 100 for both values and log a
                // warning.
                dollarValueOriginal = 100f;
                dollarValueCurrent = 100f;
                
                if (ItemPersistenceModBase.instance != null)
                {
                    ItemPersistenceModBase.instance.mls.LogWarning("No ValuableObject component found on " + prefabName + ", using default values");
                }
            }
        }
    }
}
