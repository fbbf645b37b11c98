namespace parcheo;
