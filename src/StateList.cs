namespace Library {

    // handed on to a plug-in's DoWindow, this library calls none of its members
    public class StateList {
    }
}
