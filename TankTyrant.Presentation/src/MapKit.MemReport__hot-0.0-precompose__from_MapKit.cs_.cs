/*
 * Exposes a single switch, On, which is fixed to false.
 */
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    static class MemReport
    {
        internal static bool On => false;
    }
}
