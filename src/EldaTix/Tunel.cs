using System;
using System.Collections.Generic;

namespace EldaTix
{
    /// <summary>Bulut tünelinden gelen panel isteği, yerel panelin kendisiyle yanıtlanır.</summary>
    public static class Tunel
    {
        public static Dictionary<string, object> Isle(Dictionary<string, object> istek) { throw new NotImplementedException("see issue 5"); }
    }
}
