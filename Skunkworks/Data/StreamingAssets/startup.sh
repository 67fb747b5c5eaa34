# Read by the terminal's shell at start (ENV): reports to the player, in the file that
# SKUNK_STARTUP_STATUS names, that the shell is ready.
printf 'ready\n' > "$SKUNK_STARTUP_STATUS.tmp" && mv "$SKUNK_STARTUP_STATUS.tmp" "$SKUNK_STARTUP_STATUS"
