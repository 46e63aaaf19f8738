<?php // stand-in page of the terminal web root: any answer means the server is up ?>
