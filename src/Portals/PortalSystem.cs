/*
 * Drives portal rendering from Unity's pre-cull callback and moves the local player through a
 * portal. Ensure registers the callback once. Each pre-cull for the gameplay camera first lets
 * every gate check whether the camera crosses it, then has each gate's view render for that
 * camera. TeleportLocalPlayer shifts the controller, rigidbody, camera rig, camera and avatar
 * together by one delta.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pridedex.Portals
{
    // The portal-rendering pass: before the gameplay camera renders, every portal checks whether
    // the camera is crossing it, and then each portal's view renders for that camera.
    internal static class PortalSystem
    {
        private static bool _hooked;

        public static void Ensure()
        {
            if (_hooked)
                return;
            // Set before subscribing, so repeated calls add no second handler.
            _hooked = true;
            Camera.onPreCull += OnPreCull;
        }

        // GameDirector.instance.MainCamera is this client's gameplay camera; fall back to
        // Camera.main when there is none.
        private static Camera MainCamera() =>
            GameDirector.instance != null && GameDirector.instance.MainCamera != null
                ? GameDirector.instance.MainCamera
                : Camera.main;

        private static readonly List<PortalGate> Buffer = new List<PortalGate>();

        private static void OnPreCull(Camera cam)
        {
            if (PortalGate.All.Count == 0)
                return;
            Camera main = MainCamera();
            // Pre-cull fires for every camera; all but the gameplay camera stop here.
            if (cam == null || cam != main)
                return;

            // Loops over a copy, so changes to All made during these calls do not disturb the
            // iteration.
            Buffer.Clear();
            foreach (PortalGate gate in PortalGate.All.Values)
                if (gate != null)
                    Buffer.Add(gate);

            // Every crossing check finishes before any view renders.
            foreach (PortalGate gate in Buffer)
                gate.CheckCameraCrossing(cam);

            foreach (PortalGate gate in Buffer)
                gate.View?.RenderFor(cam);
        }

        // ----- observer teleport --------------------------------------------------------------

        public static void TeleportLocalPlayer(Camera main, Vector3 delta)
        {
            PlayerController controller = PlayerController.instance;
            if (controller == null)
                return;
            Vector3 startCam = main.transform.position;
            PlayerAvatar avatar = SemiFunc.PlayerAvatarLocal();
            // Move the controller, its rigidbody and the camera rig together, then pin the main
            // camera to the shifted position if it did not follow.
            controller.transform.position += delta;
            if (controller.rb != null)
                controller.rb.position += delta;
            if (CameraPosition.instance != null)
                CameraPosition.instance.transform.position += delta;
            if ((main.transform.position - (startCam + delta)).sqrMagnitude > 0.0001f)
                main.transform.position = startCam + delta;

            if (avatar != null)
            {
                avatar.transform.position += delta;
                AvatarSnap.Mark(avatar, delta);
            }

            // Only jumps longer than 5 units reset the camera and restart the audio-loop and
            // particle distances.
            if (delta.magnitude > 5f)
            {
                if (avatar != null && avatar.localCamera != null)
                    avatar.localCamera.Teleported();
                AudioManager.instance?.RestartAudioLoopDistances();
                LevelGenerator.Instance?.RestartParticleDistances();
            }
        }
    }
}
