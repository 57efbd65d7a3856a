using UnityEngine;

namespace GladiatorManager.City
{
    /// <summary>
    /// The shared material taken from the "Town" mesh renderer, looked up once and cached.
    /// </summary>
    internal static class CityPlacesMat
    {
        private static Material _m;
        public static Material Get()
        {
            // The lookup repeats on every call until it finds the material. GameObject.Find only
            // sees active objects.
            if (_m == null)
            {
                var town = GameObject.Find("Town");
                var rend = town != null ? town.GetComponent<MeshRenderer>() : null;
                _m = rend != null ? rend.sharedMaterial : null;
            }
            return _m;
        }
    }
}
