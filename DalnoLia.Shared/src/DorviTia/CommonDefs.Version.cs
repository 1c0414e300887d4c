namespace DorviTia
{
    public partial class CommonDefs
    {
        // 2.2.5.0
    }
}
