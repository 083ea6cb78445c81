stand-in game archive
