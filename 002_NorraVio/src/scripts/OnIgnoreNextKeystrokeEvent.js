// The page does not see the next key pressed (it is typed by the robot, not the user).
function OnIgnoreNextKeystrokeEvent(msg) {
    eltaren.ignoreNextKeystroke = true;
    return { retCode: 1 };
}
