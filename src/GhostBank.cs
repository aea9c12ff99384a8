public class GhostBank {

}
