/*
 * Picks villager and general names at random from a fixed list of twenty; a hero's name is a
 * random pick with "Sir " in front.
 */
namespace Assets
{
    // Names for villagers and army generals.
    public static class NameList
    {
        static readonly string[] names = {
            "Aldric", "Bertram", "Cedric", "Dunstan", "Edmund", "Godwin", "Hugh", "Osric", "Roland", "Walter",
            "Agnes", "Beatrice", "Cecily", "Edith", "Gwen", "Isolde", "Joan", "Mabel", "Maud", "Rosamund"
        };

        public static string GetRandomName()
        {
            // The integer overload of Range excludes its upper bound, so the index runs from 0 to
            // Length - 1.
            return names[UnityEngine.Random.Range(0, names.Length)];
        }

        public static string GetHeroName()
        {
            return "Sir " + GetRandomName();
        }
    }
}
