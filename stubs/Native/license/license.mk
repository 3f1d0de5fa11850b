# Licence libraries: one libLSLicense<Product>.so per product the LicenseManager imports,
# all from one source (license/lslicense.c) with the product name as a macro.
LICENSE_PRODUCTS := HDCC Interact Mocap Overtools Stipple XRErgo XRKitting XRPaint XRTwin
LICENSE_LIBS := $(patsubst %,$(BUILD)/libLSLicense%.so,$(LICENSE_PRODUCTS))
TARGETS += $(LICENSE_LIBS)

license: $(LICENSE_LIBS)

$(BUILD)/libLSLicense%.so: license/lslicense.c | $(BUILD)
	$(CC) $(CFLAGS) -shared -DPRODUCT=$* -o $@ $< -lpthread

.PHONY: license
