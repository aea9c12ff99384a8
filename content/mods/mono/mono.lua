-- The default mode (mono): it asks for the game's built-in gameplay settings (traffic on, the puzzle grid) and changes nothing else.
GameplaySettings{}
