/*
 * Reads hand pose and controller buttons through BoneLib's Player, and returns false (with
 * identity/zero outputs) when the hand or controller is null or any call throws. GripDown finds
 * its button method by reflection on the first call and keeps it in static fields shared by both
 * hands.
 */
using System;
using System.Reflection;
using BoneLib;
using UnityEngine;

namespace JaldeMex
{
    /// <summary>
    /// Small shared hand and controller helpers.
    /// </summary>
    public static class HandUtil
    {
        /// <summary>
        /// Found on the first call's controller type and reused for both hands; while null,
        /// GripDown returns false.
        /// </summary>
        private static MethodInfo _gripMethod;
        private static bool _gripMethodChecked;

        public static bool TryHand(bool right, out Vector3 position, out Quaternion rotation)
        {
            // Set before the try so the out values stay defined when false is returned.
            position = Vector3.zero;
            rotation = Quaternion.identity;
            try
            {
                var hand = right ? Player.RightHand : Player.LeftHand;
                if (hand == null) return false;
                position = hand.transform.position;
                rotation = hand.transform.rotation;
                return true;
            }
            catch { return false; }
        }

        public static bool TriggerDown(bool right)
        {
            try
            {
                var ctrl = right ? Player.RightController : Player.LeftController;
                return ctrl != null && ctrl.GetPrimaryInteractionButton();
            }
            catch { return false; }
        }

        /// <summary>
        /// The grip/grab button. There's more than one way to ask for it, because it
        /// has moved around between builds, so try the likely ones once and cache
        /// whichever works.
        /// </summary>
        public static bool GripDown(bool right)
        {
            try
            {
                var ctrl = right ? Player.RightController : Player.LeftController;
                if (ctrl == null) return false;

                if (!_gripMethodChecked)
                {
                    // Set before searching, so a search that finds nothing or throws is never
                    // retried.
                    _gripMethodChecked = true;
                    string[] names = { "GetGrabbedButton", "GetGripButton", "GetSecondaryInteractionButton" };
                    foreach (var name in names)
                    {
                        // Type.EmptyTypes matches only overloads taking no arguments, so Invoke
                        // below needs none.
                        var m = ctrl.GetType().GetMethod(name, Type.EmptyTypes);
                        if (m != null && m.ReturnType == typeof(bool)) { _gripMethod = m; break; }
                    }
                }
                return _gripMethod != null && (bool)_gripMethod.Invoke(ctrl, null);
            }
            catch { return false; }
        }
    }
}
