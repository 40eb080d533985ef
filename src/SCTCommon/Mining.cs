using System;
using UnityEngine;

namespace SCTCommon
{
    /// <summary>Directions de forage et révélation du minerai dans la grille de cases.</summary>
    public static class Mining
    {
        /// <summary>Pas unitaire le long de l'axe dominant de la direction du coup.</summary>
        public static Vector3Int Forward(Vector2 hitDirection)
        {
            return Math.Abs(hitDirection.x) >= Math.Abs(hitDirection.y)
                ? new Vector3Int(Math.Sign(hitDirection.x), 0, 0)
                : new Vector3Int(0, Math.Sign(hitDirection.y), 0);
        }

        /// <summary>Pas unitaire perpendiculaire à <paramref name="forward"/>.</summary>
        public static Vector3Int Side(Vector3Int forward) => new Vector3Int(forward.y, forward.x, 0);

        /// <summary>Révèle le minerai de la case quand elle en cache, rien sinon.</summary>
        public static void RevealOre(BlockManager blockManager, Vector3Int cell)
        {
            if (blockManager.tiles.TryGetValue(cell, out Tile tile) && tile.hasOre)
            {
                tile.oreRevealed = true;
            }
        }
    }

    /// <summary>État d'une case relevé avant un coup, pour savoir après le coup s'il l'a cassée.</summary>
    public readonly struct HitState
    {
        private readonly bool _tileStood;
        private readonly bool _byDriller;

        private HitState(bool tileStood, bool byDriller)
        {
            _tileStood = tileStood;
            _byDriller = byDriller;
        }

        public static HitState Capture(BlockManager blockManager, Vector3Int position, Driller driller)
        {
            return new HitState(blockManager.tiles.ContainsKey(position), driller != null);
        }

        /// <summary>Vrai quand une case était là, frappée par une foreuse, et qu'elle a disparu.</summary>
        public bool BrokeTile(BlockManager blockManager, Vector3Int position)
        {
            return _tileStood && _byDriller && !blockManager.tiles.ContainsKey(position);
        }
    }
}
