# Stand-in for the studio app, which is not rebuilt here: prints its arguments and working folder.
import os
import sys

print(" ".join(sys.argv[1:]))
print(os.getcwd())
