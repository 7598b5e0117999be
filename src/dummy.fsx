// Runs once at the start, so the session is ready before the first path is read.
