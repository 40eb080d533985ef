using System;
using BepInEx.Logging;

namespace SCTCommon
{
    /// <summary>Exécute le code des patchs sans jamais laisser une exception atteindre le jeu.</summary>
    public static class Safe
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("SCTCommon");

        /// <summary>Exécute l'action ; une exception est journalisée avec son contexte et le jeu continue.</summary>
        public static void Run(string what, Action action)
        {
            Prefix(what, () =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Résultat du prefix ; s'il lève une exception, elle est journalisée et true est rendu
        /// pour que la méthode d'origine s'exécute.
        /// </summary>
        public static bool Prefix(string what, Func<bool> prefix)
        {
            try
            {
                return prefix();
            }
            catch (Exception e)
            {
                Log.LogError(what + " : " + e);
                return true;
            }
        }
    }
}
