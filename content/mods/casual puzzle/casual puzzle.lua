-- The default puzzle-league mode (casual puzzle): the game's built-in gameplay settings with four block colours on the puzzle grid.
GameplaySettings{
	colorcount = 4,
	usepuzzlegrid = true
}
