-- The default puzzle-league mode (casual puzzle): like mono it asks for the game's built-in gameplay settings and changes nothing else.
GameplaySettings{}
