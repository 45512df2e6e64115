using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>One talent in the tree: its definition, the rank reached and what can be done with it.</summary>
    public class TalentNode
    {
        public TalentInfo Info;
        public int Rank;
        public TalentNodeState State;
    }
}
