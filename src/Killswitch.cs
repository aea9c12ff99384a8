public class Killswitch
{
}
