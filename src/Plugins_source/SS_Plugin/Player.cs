/*
 * Holds one player's server id, name and list position, plus the two display lines that
 * LCDSmartie's polling fills in; both lines start empty, not null.
 */
namespace ssplugin
{
    public class Player
    {
        public string name;
        public int playerIndex;
        public string id;
        public string firstLine = string.Empty;
        public string secondLine = string.Empty;

        public Player(string name, int index, string id)
        {
            this.name = name;
            this.playerIndex = index;
            this.id = id;
        }
    }
}
