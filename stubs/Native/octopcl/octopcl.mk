# octopcl primitive detection (cysario 018 PrimitiveDetection imports "octopclprimitivedetect").
TARGETS += $(BUILD)/liboctopclprimitivedetect.so

octopcl: $(BUILD)/liboctopclprimitivedetect.so

$(BUILD)/liboctopclprimitivedetect.so: octopcl/primitivedetect.c | $(BUILD)
	$(CC) $(CFLAGS) -shared -o $@ $< -lm

.PHONY: octopcl
