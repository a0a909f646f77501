/*
 * A plain data holder: an object id and two double coordinates, Px and Py.
 */
namespace DorlaTor.ViewModel
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class MapFlag
    {
        public string ObjectId { get; set; }
        public double Px { get; set; }
        public double Py { get; set; }
    }
}
