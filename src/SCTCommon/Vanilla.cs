namespace SCTCommon
{
    /// <summary>Mode Vanilla : les mods SCT laissent le jeu tel quel. Désactivé par défaut.</summary>
    public static class Vanilla
    {
        public static bool Active { get; set; }
    }
}
