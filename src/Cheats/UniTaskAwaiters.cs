using System.Threading.Tasks;
using UnityEngine;

namespace Core.Cheats
{
    public static class UniTaskAwaiters
    {
        public static async Task WaitUntilInitialized()
        {
            while (!Application.isPlaying)
                await Task.Delay(16);
        }
    }
}
