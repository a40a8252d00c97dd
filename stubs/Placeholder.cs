// Stand-ins for outside code: see README.md.
