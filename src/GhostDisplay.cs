public class GhostDisplay {

}
