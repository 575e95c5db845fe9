using UnityEngine;

namespace Architect
{
    /// <summary>
    /// One blueprint piece, holding its pose relative to the marker and its resolved pose in the
    /// world.
    /// </summary>
    internal class Peca
    {
        public string Nome;
        public GameObject Prefab;
        public Piece Piece;
        public Vector3 Local;        // no espaço do marco
        public Quaternion LocalRot;
        public Bounds Caixa;         // caixa local da peça
        public Vector3 Pos;          // no mundo, já com o cursor
        public Quaternion Rot;
        public Bounds Mundo;         // caixa no mundo, para cortar a planta
    }
}
