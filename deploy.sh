#!/usr/bin/env bash
# Deploys a site for the part: ./deploy.sh SITE_SOURCE TARGET BIN_DIR
# The target gets the site's own files, the assemblies of BIN_DIR in bin/, and the part's own files as
# SharePoint's mapped folders serve them: src/Layouts at /_layouts, src/Images at /_layouts/images and
# /_layouts/15/images.
set -e
root=$(cd "$(dirname "$0")" && pwd)
source=$1 target=$2 bin=$3
rm -rf "$target"
mkdir -p "$target/bin" "$target/_layouts/images" "$target/_layouts/15/images"
cp -r "$source"/. "$target"/
cp "$bin"/*.dll "$target/bin/"
cp -r "$root/src/Layouts"/. "$target/_layouts/"
cp -r "$root/src/Images"/. "$target/_layouts/images/"
cp -r "$root/src/Images"/. "$target/_layouts/15/images/"
